// Stand-in for the DirectX SDK's shader tools, which can't be had here: a small assembler, run by the
// build as an MSBuild task, that turns a pixel shader written in ps_2_0 assembly into the Direct3D 9
// bytecode that WPF's PixelShader loads. It knows only what the blend shaders use (shared/ps_2_0.md)
// and stops with an error naming the file and line of anything else.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

public class AssembleShader : Task
{
    // Opcode and number of sources of each instruction.
    private static readonly Dictionary<string, int[]> Instructions = new Dictionary<string, int[]>
    {
        { "mov", new[] { 1, 1 } }, { "add", new[] { 2, 2 } }, { "sub", new[] { 3, 2 } }, { "mad", new[] { 4, 3 } },
        { "mul", new[] { 5, 2 } }, { "rcp", new[] { 6, 1 } }, { "rsq", new[] { 7, 1 } }, { "dp3", new[] { 8, 2 } },
        { "dp4", new[] { 9, 2 } }, { "min", new[] { 10, 2 } }, { "max", new[] { 11, 2 } }, { "lrp", new[] { 18, 3 } },
        { "pow", new[] { 32, 2 } }, { "abs", new[] { 35, 1 } }, { "texld", new[] { 66, 2 } }, { "cmp", new[] { 88, 3 } },
    };
    private static readonly Dictionary<string, uint> RegisterTypes = new Dictionary<string, uint>
    {
        { "r", 0 }, { "v", 1 }, { "c", 2 }, { "t", 3 }, { "oC", 8 }, { "s", 10 },
    };
    private static readonly string[] Swizzles = { "xyzw", "yzxw", "zxyw", "wzyx", "x", "y", "z", "w" };

    // The files of one shader, assembled as one text in this order.
    [Required]
    public ITaskItem[] Sources { get; set; }

    [Required]
    public string Output { get; set; }

    public override bool Execute()
    {
        var tokens = new List<uint>();
        foreach (ITaskItem source in Sources)
        {
            string file = source.GetMetadata("FullPath");
            string[] lines = File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
            {
                try
                {
                    AssembleLine(lines[i], tokens);
                }
                catch (FormatException e)
                {
                    Log.LogError(null, null, null, file, i + 1, 0, 0, 0, e.Message);
                    return false;
                }
            }
        }
        tokens.Add(0x0000FFFF);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Output)));
        using (var writer = new BinaryWriter(File.Create(Output)))
        {
            foreach (uint token in tokens)
            {
                writer.Write(token);
            }
        }
        return true;
    }

    private static void AssembleLine(string line, List<uint> tokens)
    {
        int comment = line.IndexOf(';');
        string text = (comment < 0 ? line : line.Substring(0, comment)).Trim();
        if (text.Length == 0)
        {
            return;
        }
        string[] parts = text.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string name = parts[0];
        string[] operands = parts.Length < 2 ? new string[0] : parts[1].Split(',');
        for (int i = 0; i < operands.Length; i++)
        {
            operands[i] = operands[i].Trim();
        }

        if (name == "ps_2_0" && operands.Length == 0)
        {
            tokens.Add(0xFFFF0200);
        }
        else if ((name == "dcl" || name == "dcl_2d") && operands.Length == 1)
        {
            tokens.Add(31 | 2 << 24);
            tokens.Add(name == "dcl" ? 0x80000000 : 0x90000000);
            tokens.Add(Destination(operands[0]));
        }
        else if (name == "def" && operands.Length == 5)
        {
            tokens.Add(81 | 5 << 24);
            tokens.Add(Destination(operands[0]));
            for (int i = 1; i < 5; i++)
            {
                float value;
                if (!float.TryParse(operands[i], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    throw new FormatException("not a number: " + operands[i]);
                }
                tokens.Add(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
            }
        }
        else
        {
            // Only _sat is recognised: a _pp partial-precision suffix, which the SDK assembler
            // accepts in ps_2_0, leaves an unknown name and fails the build.
            bool saturate = name.EndsWith("_sat");
            int[] instruction;
            if (!Instructions.TryGetValue(saturate ? name.Substring(0, name.Length - 4) : name, out instruction)
                || operands.Length != instruction[1] + 1)
            {
                throw new FormatException("not a ps_2_0 instruction that this assembler knows: " + text);
            }
            tokens.Add((uint)(instruction[0] | operands.Length << 24));
            tokens.Add(Destination(operands[0]) | (saturate ? 1u << 20 : 0));
            for (int i = 1; i < operands.Length; i++)
            {
                tokens.Add(Source(operands[i]));
            }
        }
    }

    private static uint Destination(string operand)
    {
        string[] parts = operand.Split('.');
        uint mask = parts.Length < 2 ? 0xFu : 0;
        int last = -1;
        foreach (char component in parts.Length < 2 ? "" : parts[1])
        {
            int index = "xyzw".IndexOf(component);
            if (index <= last || parts.Length > 2)
            {
                throw new FormatException("not a write mask: " + operand);
            }
            mask |= 1u << index;
            last = index;
        }
        return Register(parts[0]) | mask << 16;
    }

    private static uint Source(string operand)
    {
        bool negate = operand.StartsWith("-");
        string[] parts = operand.Substring(negate ? 1 : 0).Split('.');
        string swizzle = parts.Length < 2 ? "xyzw" : parts[1];
        if (parts.Length > 2 || Array.IndexOf(Swizzles, swizzle) < 0)
        {
            throw new FormatException("not a ps_2_0 swizzle: " + operand);
        }
        uint bits = 0;
        for (int i = 0; i < 4; i++)
        {
            bits |= (uint)"xyzw".IndexOf(swizzle[Math.Min(i, swizzle.Length - 1)]) << 2 * i;
        }
        return Register(parts[0]) | bits << 16 | (negate ? 1u << 24 : 0);
    }

    private static uint Register(string name)
    {
        int digits = name.IndexOfAny("0123456789".ToCharArray());
        uint type, number;
        // Every register needs a number, so oDepth, which ps_2_0 allows as a destination, is
        // rejected here, unlike in the SDK assembler.
        if (digits < 1 || !RegisterTypes.TryGetValue(name.Substring(0, digits), out type)
            || !uint.TryParse(name.Substring(digits), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number > 0x7FF)
        {
            throw new FormatException("not a register: " + name);
        }
        return 0x80000000 | number | (type & 7) << 28 | (type >> 3) << 11;
    }
}
