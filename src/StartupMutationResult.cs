namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of enabling or disabling one startup entry. Error is blank on success; RestoredCount
    /// is the number of disabled entries that can be enabled again.
    /// </summary>
    internal sealed class StartupMutationResult
    {
        public string Error { get; set; }
        public int RestoredCount { get; set; }
    }
}
