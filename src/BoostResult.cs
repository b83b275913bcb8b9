/*
 * Holds a boost run's outcome: success and partial flags, a message, and changed and skipped
 * setting counts.
 */
namespace RaldaLia.PCBoosterPro
{
    internal sealed class BoostResult
    {
        public bool Success { get; set; }
        public bool Partial { get; set; }
        public string Message { get; set; }
        public int ChangedSettings { get; set; }
        public int SkippedSettings { get; set; }
    }
}
