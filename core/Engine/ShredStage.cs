namespace DrameRo.FileShredder.Core.Engine
{
    public enum ShredStage
    {
        Queued,
        Overwrite0x00,
        Overwrite0xFF,
        Overwrite0xAA,
        Overwrite0x55,
        RandomData,
        /// <summary>Any other fixed pattern, such as Gutmann's 0x11 or 92 49 24.</summary>
        OverwritePattern,
        Complete,
        Error
    }

    public enum ShredStatus
    {
        Pending,
        Running,
        Success,
        Skipped,
        Failed
    }
}
