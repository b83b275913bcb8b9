namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of the Ultra Boost service step, carried from the elevated worker to the window
    /// through UltraBoostService.WriteResult.
    /// </summary>
    internal sealed class UltraBoostResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
