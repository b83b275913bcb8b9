using System.Collections.Generic;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of moving duplicate copies to the Recycle Bin, with the recovery script written for
    /// the recycled ones.
    /// </summary>
    internal sealed class DuplicateRecycleReport
    {
        public int SuccessfulCount { get; set; }
        public int FailedCount { get; set; }
        public string SuccessfulBytesText { get; set; }
        public string RecoveryScriptPath { get; set; }
        public List<string> SuccessfulPaths { get; set; }
        public List<string> SkippedPaths { get; set; }
    }
}
