using System;
using System.Collections.Generic;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of a Smart Cleanup scan. Items and Paths are filled together, one path per item;
    /// Files and Bytes count every item, checked or not. JunkCleanerService.Clean returns one too:
    /// there Paths, Files and Bytes are what was removed and Errors the files it skipped.
    /// </summary>
    internal sealed class JunkScanResult
    {
        public List<JunkFileItem> Items { get; } = new List<JunkFileItem>();
        public List<string> Paths { get; } = new List<string>();
        public int Files { get; set; }
        public long Bytes { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public JunkCleanupOptions Options { get; set; }
    }

    /// <summary>
    /// One file found by the scan. Privacy items start unchecked. After Clean, TotalFiles is 1 when
    /// the file was there, DeletedBytes what its removal freed, ProtectedItems 1 when it was skipped.
    /// </summary>
    internal sealed class JunkFileItem
    {
        public bool Selected { get; set; }
        public string Category { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public int TotalFiles { get; set; }
        public long DeletedBytes { get; set; }
        public int ProtectedItems { get; set; }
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
