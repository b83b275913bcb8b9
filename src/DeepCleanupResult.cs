namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of a Windows component analysis or cleanup, carried between the elevated worker and
    /// the window through WindowsDeepCleanupService.WriteResult and ReadResult.
    /// </summary>
    internal sealed class DeepCleanupResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public bool CleanupNeeded { get; set; }
        public bool RebootRequired { get; set; }
        public int ReclaimablePackages { get; set; }
        public string Message { get; set; }
        public long EstimatedCandidateBytes { get; set; }
        public int OldLogFiles { get; set; }
        public long OldLogBytes { get; set; }
    }
}
