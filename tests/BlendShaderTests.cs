/*
 * Checks each blend mode's compiled pixel shader against a reference formula computed in doubles.
 * A case builds three straight-colour layers and finds the shader's file name by scanning the
 * effect's static constructor IL. It maps that name through the library's own MakePackUri to a key
 * in the WPF resource set, then runs the bytecode in PixelShaderEvaluator with the layers
 * premultiplied as samplers. Expected mixes the formula's result into the input by a weight, and
 * AssertPixel compares the two in premultiplied form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using Xunit;

namespace AddinMediaShader.Tests
{
    // Runs each effect's shader, read from the built library where Global.MakePackUri points WPF, against
    // shared/blend-modes.md. Colours here are straight (r, g, b, a); the shader gets them premultiplied.
    public class BlendShaderTests
    {
        /// <summary>
        /// Each formula takes a channel of the input (a) and of the blend (b), straight, in 0 to 1.
        /// In Burn, Dodge and Divide the guards run in order before any division, so Burn(1, 0)
        /// gives 1 because a == 1 is tested before b == 0, and Divide(0, 0) gives 1. Overlay is
        /// HardLight with its arguments swapped, so the input's side of 0.5 picks the branch.
        /// </summary>
        private static readonly Dictionary<string, Func<double, double, double>> Modes = new Dictionary<string, Func<double, double, double>>
        {
            { "Multiply", (a, b) => a * b },
            { "Screen", (a, b) => a + b - a * b },
            { "Lighten", Math.Max },
            { "Difference", (a, b) => Math.Abs(a - b) },
            { "Exclusion", (a, b) => a + b - 2 * a * b },
            { "Phoenix", (a, b) => Math.Min(a, b) - Math.Max(a, b) + 1 },
            { "Overlay", (a, b) => HardLight(b, a) },
            { "HardLight", HardLight },
            { "SoftLight", (a, b) => b <= 0.5 ? a - (1 - 2 * b) * a * (1 - a) : a + (2 * b - 1) * ((a <= 0.25 ? ((16 * a - 12) * a + 4) * a : Math.Sqrt(a)) - a) },
            { "Burn", (a, b) => a == 1 ? 1 : b == 0 ? 0 : 1 - Math.Min(1, (1 - a) / b) },
            { "Dodge", (a, b) => a == 0 ? 0 : b == 1 ? 1 : Math.Min(1, a / (1 - b)) },
            { "Divide", (a, b) => b == 0 ? 1 : Math.Min(1, a / b) },
        };
        /// <summary>
        /// The same file is both loaded as an assembly and read as raw metadata by ShaderFile.
        /// </summary>
        private static readonly string LibraryPath = Path.Combine(AppContext.BaseDirectory, "AddinMediaShader.dll");
        private static readonly Assembly Library;

        static BlendShaderTests()
        {
            // WindowsBase registers the pack scheme when it loads; outside WPF the tests do it.
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            Library = Assembly.LoadFrom(LibraryPath);
        }

        /// <summary>
        /// Rows sit on each side of a formula's branches: Overlay's input at 0.3 and 0.8,
        /// HardLight's blend at 0.3 and 0.8, SoftLight with blend at most 0.5 and then above it
        /// with input below and above 0.25, and Burn, Dodge and Divide at the zero denominators
        /// their guards catch.
        /// </summary>
        [Theory]
        [InlineData("Multiply", 0.3, 0.6)]
        [InlineData("Screen", 0.3, 0.6)]
        [InlineData("Lighten", 0.3, 0.6)]
        [InlineData("Difference", 0.3, 0.6)]
        [InlineData("Exclusion", 0.3, 0.6)]
        [InlineData("Phoenix", 0.3, 0.6)]
        [InlineData("Overlay", 0.3, 0.6)]
        [InlineData("Overlay", 0.8, 0.6)]
        [InlineData("HardLight", 0.6, 0.3)]
        [InlineData("HardLight", 0.6, 0.8)]
        [InlineData("SoftLight", 0.3, 0.3)]
        [InlineData("SoftLight", 0.2, 0.8)]
        [InlineData("SoftLight", 0.6, 0.8)]
        [InlineData("Burn", 0.3, 0.6)]
        [InlineData("Burn", 0.3, 0)]
        [InlineData("Burn", 1, 0)]
        [InlineData("Dodge", 0.3, 0.6)]
        [InlineData("Dodge", 0.3, 1)]
        [InlineData("Dodge", 0, 1)]
        [InlineData("Divide", 0.3, 0.6)]
        [InlineData("Divide", 0, 0)]
        public void ShaderBlendsByItsModesFormula(string mode, double a, double b)
        {
            double[][] layers = Layers(a, b);

            // Only Ink takes an alpha, so c0 is NaN here; a NaN that reaches the output fails the
            // comparison.
            AssertPixel(Expected(Modes[mode], layers, 1), Run(mode, layers, float.NaN));
        }

        [Theory]
        [InlineData(0.7)]
        [InlineData(0)]
        public void InkLaysTheBlendOverTheInputAtItsAlpha(double alpha)
        {
            double[][] layers = Layers(0.3, 0.6);

            // Ink's formula is the blend colour itself, so the result is a lay-over scaled by c0:
            // at 0.7 the weight is 0.5 × 0.6 × 0.7 = 0.21 and red goes from 0.3 to 0.3 + 0.3 ×
            // 0.21 = 0.363; at 0 the input comes back unchanged.
            AssertPixel(Expected((a, b) => b, layers, alpha), Run("Ink", layers, (float)alpha));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void TransparentLayerLeavesInputAsItWas(int transparent)
        {
            double[][] layers = Layers(0.3, 0.6);
            // Zeroing the blend's or guide's alpha makes the weight in Expected 0; zeroing the
            // input's makes its premultiplied value all zeros, so the shader must then give
            // transparent black.
            layers[transparent][3] = 0;

            AssertPixel(Premultiplied(layers[0]), Run("Multiply", layers, float.NaN));
        }

        // Input, Blend and Guide, partly transparent, with a and b in red.
        private static double[][] Layers(double a, double b)
        {
            // Green and blue are fixed so that every case also puts both the input and the blend
            // on each side of 0.5.
            return new[] { new[] { a, 0.25, 0.9, 0.8 }, new[] { b, 0.7, 0.4, 0.5 }, new[] { 0.2, 0.5, 0.1, 0.6 } };
        }

        private static double HardLight(double a, double b)
        {
            // Both branches give a at b = 0.5, so which one takes 0.5 does not change the value.
            return b <= 0.5 ? 2 * a * b : 1 - 2 * (1 - a) * (1 - b);
        }

        private static double[] Expected(Func<double, double, double> f, double[][] layers, double alpha)
        {
            double[] input = layers[0], blend = layers[1];
            // The weight is blend alpha × guide alpha × the Ink alpha, and the input's alpha is
            // kept. Multiply with a = 0.3, b = 0.6: w = 0.5 × 0.6 × 1 = 0.3, red = 0.3 + (0.18 −
            // 0.3) × 0.3 = 0.264, premultiplied by 0.8 to 0.2112.
            double w = blend[3] * layers[2][3] * alpha;
            var straight = new double[4];
            for (int c = 0; c < 3; c++)
            {
                straight[c] = input[c] + (f(input[c], blend[c]) - input[c]) * w;
            }
            straight[3] = input[3];
            return Premultiplied(straight);
        }

        // The file that the mode's effect hands Global.MakePackUri in its static constructor, read from its IL:
        // the effect itself needs WPF, which does not run here.
        private static string ShaderFile(string mode)
        {
            using (var pe = new PEReader(File.OpenRead(LibraryPath)))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                // Matched by simple name only; Single throws if no type, or more than one, is
                // named mode + "Effect".
                TypeDefinition effect = metadata.TypeDefinitions.Select(metadata.GetTypeDefinition).Single(t => metadata.GetString(t.Name) == mode + "Effect");
                MethodDefinition constructor = effect.GetMethods().Select(metadata.GetMethodDefinition).Single(m => metadata.GetString(m.Name) == ".cctor");
                byte[] il = pe.GetMethodBody(constructor.RelativeVirtualAddress).GetILBytes();
                // Looks for ldstr (opcode 0x72) whose 4-byte little-endian token has 0x70, the
                // user-string table, as its top byte; the low 24 bits are the string's offset in
                // the #US heap. Single throws unless exactly one such string ends in .ps.
                return Enumerable.Range(0, il.Length - 4).Where(i => il[i] == 0x72 && il[i + 4] == 0x70)
                    .Select(i => metadata.GetUserString(MetadataTokens.UserStringHandle(BitConverter.ToInt32(il, i + 1) & 0xFFFFFF)))
                    .Single(s => s.EndsWith(".ps"));
            }
        }

        private static float[] Run(string mode, double[][] layers, float alpha)
        {
            // Calling the library's own MakePackUri through reflection tests the path WPF would be
            // given, not one rebuilt here.
            string uri = Library.GetType("AddinMediaShader.Global").GetMethod("MakePackUri", BindingFlags.Static | BindingFlags.Public)
                .Invoke(null, new object[] { ShaderFile(mode) }).ToString();
            // Keeps the part after ;component/ and lower-cases it to match the keys WPF's build
            // gives g.resources entries, so Dir/File.ps becomes dir/file.ps.
            string path = uri.Substring(uri.IndexOf(";component/") + ";component/".Length).ToLowerInvariant();
            using (var resources = new ResourceSet(Library.GetManifestResourceStream("AddinMediaShader.g.resources")))
            using (var shader = (Stream)resources.GetObject(path))
            {
                var bytecode = new byte[shader.Length];
                shader.ReadExactly(bytecode);
                // Layers go in the order input, blend, guide, so texld from s0, s1 and s2 returns
                // them; alpha becomes c0.x.
                return PixelShaderEvaluator.Run(bytecode, Array.ConvertAll(layers, l => Array.ConvertAll(Premultiplied(l), v => (float)v)), alpha);
            }
        }

        private static double[] Premultiplied(double[] colour)
        {
            return new[] { colour[0] * colour[3], colour[1] * colour[3], colour[2] * colour[3], colour[3] };
        }

        private static void AssertPixel(double[] expected, float[] actual)
        {
            for (int c = 0; c < 4; c++)
            {
                // The third argument is an absolute tolerance, applied to premultiplied values.
                Assert.Equal(expected[c], actual[c], 1e-4);
            }
        }
    }
}
