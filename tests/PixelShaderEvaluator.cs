/*
 * Interprets ps_2_0 token streams for the tests on a single pixel. Run turns the bytes into 32-bit
 * tokens, checks the version token, then walks instructions until the end token, keeping registers
 * in a dictionary keyed by type and number. Each instruction's sources are read with swizzle and
 * negation applied, Execute computes four components into a new array, and Write stores them
 * through the write mask, clamping when saturate is set. The result is whatever oC0 holds at the
 * end.
 */
using System;
using System.Collections.Generic;

namespace AddinMediaShader.Tests
{
    // Runs ps_2_0 bytecode (shared/ps_2_0.md) on one pixel, each sampler giving one colour. It knows only the
    // instructions the blend shaders use. A register that nothing wrote reads as NaN, and so does c0's y, z, w.
    internal static class PixelShaderEvaluator
    {
        /// <summary>
        /// Key of oC0: type 8 splits into 0 in bits 28–30 and 1 at bit 11, giving 0x800 with
        /// register number 0.
        /// </summary>
        private const uint OutputColour = 0x800;

        public static float[] Run(byte[] bytecode, float[][] samplers, float c0)
        {
            var tokens = new uint[bytecode.Length / 4];
            Buffer.BlockCopy(bytecode, 0, tokens, 0, bytecode.Length);
            if (tokens[0] != 0xFFFF0200)
            {
                throw new InvalidOperationException("not ps_2_0");
            }
            // c0 is preset so Ink's alpha needs no def; Key turns its token 0xA0000000 (type 2,
            // number 0) into 0x20000000.
            var registers = new Dictionary<uint, float[]> { { Key(0xA0000000), new[] { c0, float.NaN, float.NaN, float.NaN } } };
            for (int i = 1; tokens[i] != 0x0000FFFF;)
            {
                uint opcode = tokens[i] & 0xFFFF;
                // Comment tokens carry their length in bits 16–30, other instructions in bits
                // 24–27: destination plus sources, 2 for dcl, 5 for def.
                int length = opcode == 0xFFFE ? (int)(tokens[i] >> 16 & 0x7FFF) : (int)(tokens[i] >> 24 & 0xF);
                var p = new ArraySegment<uint>(tokens, i + 1, length);
                i += 1 + length;
                // Comments and dcl (31) change nothing here; def (81) loads four raw floats into
                // its register.
                if (opcode == 0xFFFE || opcode == 31)
                {
                    continue;
                }
                if (opcode == 81)
                {
                    registers[Key(p[0])] = new[] { Float(p[1]), Float(p[2]), Float(p[3]), Float(p[4]) };
                    continue;
                }
                var s = new float[length - 1][];
                // texld (66) reads no registers: its sampler number comes from the token and its
                // texture coordinate is ignored, so s stays empty.
                for (int k = 1; k < length && opcode != 66; k++)
                {
                    s[k - 1] = Read(registers, p[k]);
                }
                // All four components are computed before Write, so an instruction whose
                // destination is also a source, such as mul r0, r0, r1, reads only old values.
                var result = new float[4];
                for (int c = 0; c < 4; c++)
                {
                    result[c] = Execute(opcode, s, c, samplers, p);
                }
                Write(registers, p[0], result);
            }
            // Throws KeyNotFoundException if the shader never wrote oC0.
            return registers[OutputColour];
        }

        private static float Execute(uint opcode, float[][] s, int c, float[][] samplers, IList<uint> p)
        {
            switch (opcode)
            {
                case 1: return s[0][c];
                case 2: return s[0][c] + s[1][c];
                case 3: return s[0][c] - s[1][c];
                case 4: return s[0][c] * s[1][c] + s[2][c];
                case 5: return s[0][c] * s[1][c];
                // rcp and rsq take the first component of the swizzled source and give it to every
                // component; rsq uses its absolute value.
                case 6: return 1 / s[0][0];
                case 7: return 1 / (float)Math.Sqrt(Math.Abs(s[0][0]));
                case 10: return Math.Min(s[0][c], s[1][c]);
                case 11: return Math.Max(s[0][c], s[1][c]);
                case 18: return s[0][c] * s[1][c] + (1 - s[0][c]) * s[2][c];
                case 35: return Math.Abs(s[0][c]);
                case 66: return samplers[p[2] & 0x7FF][c];
                // A NaN in s0 fails the >= test, so cmp then picks s2.
                case 88: return s[0][c] >= 0 ? s[1][c] : s[2][c];
                default: throw new InvalidOperationException("opcode " + opcode + " is not one the blend shaders use");
            }
        }

        private static float[] Read(Dictionary<uint, float[]> registers, uint token)
        {
            float[] value;
            if (!registers.TryGetValue(Key(token), out value))
            {
                value = new[] { float.NaN, float.NaN, float.NaN, float.NaN };
            }
            var result = new float[4];
            for (int c = 0; c < 4; c++)
            {
                // Bits 16 + 2c and 17 + 2c pick the component for c: .yzxw is encoded 0xC9, so
                // component 0 reads index 1 (y). Bits 24–27 equal to 1 mean negate.
                float v = value[token >> 16 + 2 * c & 3];
                result[c] = (token >> 24 & 0xF) == 1 ? -v : v;
            }
            return result;
        }

        private static void Write(Dictionary<uint, float[]> registers, uint token, float[] result)
        {
            float[] value;
            if (!registers.TryGetValue(Key(token), out value))
            {
                // A register's first write leaves NaN in the components its mask skips.
                registers[Key(token)] = value = new[] { float.NaN, float.NaN, float.NaN, float.NaN };
            }
            for (int c = 0; c < 4; c++)
            {
                if ((token >> 16 + c & 1) != 0)
                {
                    // Bits 16–19 are the write mask and bit 20 saturate; Math.Min and Math.Max
                    // return NaN for NaN input, so saturating does not hide an unwritten value.
                    value[c] = (token >> 20 & 1) != 0 ? Math.Min(Math.Max(result[c], 0), 1) : result[c];
                }
            }
        }

        // A register's type and number.
        private static uint Key(uint token)
        {
            // Keeps the number (bits 0–10) and both parts of the type (bits 11–12, 28–30),
            // dropping bit 31 and the mask, swizzle and modifier bits, so destination and source
            // tokens of one register share an entry.
            return token & 0x70001FFF;
        }

        private static float Float(uint token)
        {
            // Reinterprets the bits of a def operand as a float, the reverse of how the assembler
            // stores it.
            return BitConverter.ToSingle(BitConverter.GetBytes(token), 0);
        }
    }
}
