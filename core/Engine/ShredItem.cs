namespace DrameRo.FileShredder.Core.Engine
{
    /// <summary>
    /// One queued path and its state, handed to the ItemUpdated and Progress handlers.
    /// </summary>
    public sealed class ShredItem
    {
        public string Path { get; set; }
        public bool IsDirectory { get; set; }
        public long SizeBytes { get; set; }
        public ShredStage Stage { get; set; }
        public ShredStatus Status { get; set; }
        public string Message { get; set; }
        public double Progress01 { get; set; }
    }

    public sealed class ShredProgress
    {
        public ShredItem Item { get; set; }
    }

    public sealed class ShredEngineConfig
    {
        /// <summary>How many files are overwritten at once.</summary>
        public int MaxDegreeOfParallelism { get; set; } = 1;
    }
}
