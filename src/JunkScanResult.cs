using System;
using System.Collections.Generic;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of a Smart Cleanup scan. Items and Paths are filled together, one path per item;
    /// Files and Bytes count every item, checked or not.
    /// </summary>
    internal sealed class JunkScanResult
    {
        public List<JunkFileItem> Items { get; } = new List<JunkFileItem>();
        public List<string> Paths { get; } = new List<string>();
        public int Files { get; set; }
        public long Bytes { get; set; }
    }

    /// <summary>
    /// One file found by the scan. Privacy items start unchecked.
    /// </summary>
    internal sealed class JunkFileItem
    {
        public bool Selected { get; set; }
        public string Category { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedUtc { get; set; }
    }

    /// <summary>
    /// Result of the safety backup made before cleaning. IsCreated is false when no file was
    /// copied.
    /// </summary>
    internal sealed class JunkBackupResult
    {
        public bool Success { get; set; }
        public bool IsCreated { get; set; }
    }

    /// <summary>
    /// Result of deleting the selected files: files and bytes removed, and files that could not
    /// be removed.
    /// </summary>
    internal sealed class JunkCleanResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int Files { get; set; }
        public long Bytes { get; set; }
        public int Errors { get; set; }
    }
}
