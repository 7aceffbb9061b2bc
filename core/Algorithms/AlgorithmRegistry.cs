using System.Collections.Generic;
using System.Linq;

namespace DrameRo.FileShredder.Core.Algorithms
{
    /// <summary>
    /// The algorithms offered to the user, in display order; the first is the default selection.
    /// </summary>
    public static class AlgorithmRegistry
    {
        private static readonly byte[] R = ShredAlgorithm.Random;

        public static IReadOnlyList<IShredAlgorithm> All { get; } = new IShredAlgorithm[]
        {
            new ShredAlgorithm("zero", "0填充算法（1遍）", new byte[] { 0x00 }),
            new ShredAlgorithm("nist-sp800-88", "NIST SP800-88（1遍随机）", R),
            new ShredAlgorithm("random-3", "随机覆写（3遍）", R, R, R),
            new DoD5220_22MAlgorithm(),
            new ShredAlgorithm("schneier-7", "Schneier算法（7遍）",
                R, new byte[] { 0xFF }, new byte[] { 0x00 }, R, new byte[] { 0x00 }, new byte[] { 0xFF }, R),
            new ShredAlgorithm("gutmann-35", "Gutmann 35遍", GutmannPasses()),
        };

        private static byte[][] GutmannPasses()
        {
            byte[][] p1 = { new byte[] { 0x92, 0x49, 0x24 }, new byte[] { 0x49, 0x24, 0x92 }, new byte[] { 0x24, 0x92, 0x49 } };
            byte[][] p2 = { new byte[] { 0x6D, 0xB6, 0xDB }, new byte[] { 0xB6, 0xDB, 0x6D }, new byte[] { 0xDB, 0x6D, 0xB6 } };
            var passes = new List<byte[]> { R, R, R, R, new byte[] { 0x55 }, new byte[] { 0xAA } };
            passes.AddRange(p1);
            // 0x00, 0x11, 0x22 … 0xFF
            passes.AddRange(Enumerable.Range(0, 16).Select(i => new byte[] { (byte)(i * 0x11) }));
            passes.AddRange(p1);
            passes.AddRange(p2);
            passes.AddRange(new[] { R, R, R, R });
            return passes.ToArray();
        }
    }
}
