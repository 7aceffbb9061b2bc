using System.Collections.Generic;

namespace DrameRo.FileShredder.Core.Algorithms
{
    public class ShredAlgorithm : IShredAlgorithm
    {
        // 随机遍：每次写入前重新生成加密学安全随机数
        public const byte[] Random = null;

        public ShredAlgorithm(string id, string displayName, params byte[][] passes)
        {
            Id = id;
            DisplayName = displayName;
            Passes = passes;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public IReadOnlyList<byte[]> Passes { get; }
    }

    public sealed class DoD5220_22MAlgorithm : ShredAlgorithm
    {
        public DoD5220_22MAlgorithm()
            : base("dod-5220.22-m", "DoD 5220.22-M（3遍）", Random, new byte[] { 0x00 }, Random)
        {
        }
    }
}
