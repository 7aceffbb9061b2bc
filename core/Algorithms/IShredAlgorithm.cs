using System.Collections.Generic;

namespace DrameRo.FileShredder.Core.Algorithms
{
    /// <summary>
    /// An overwrite algorithm: its passes run in order over the whole file.
    /// </summary>
    public interface IShredAlgorithm
    {
        string Id { get; }
        string DisplayName { get; }
        /// <summary>
        /// One entry a pass: the bytes repeated over the file, or null for fresh random data.
        /// </summary>
        IReadOnlyList<byte[]> Passes { get; }
    }
}
