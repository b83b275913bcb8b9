namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of a Registry Health fix or restore, with counts of fixed, skipped and failed
    /// entries and the backup file it wrote or read.
    /// </summary>
    internal sealed class RegistryFixResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int Fixed { get; set; }
        public int Skipped { get; set; }
        public int Errors { get; set; }
        public string BackupPath { get; set; }
        public bool Cancelled { get; set; }
    }
}
