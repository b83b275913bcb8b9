using System;
using System.Collections.Generic;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Result of a read-only Registry Health scan, with the findings that can be fixed.
    /// </summary>
    internal sealed class RegistryScanResult
    {
        public RegistryScanResult()
        {
            Findings = new List<RegistryFixTarget>();
            CheckedAt = DateTime.Now;
        }

        public bool Success { get; set; }
        public List<RegistryFixTarget> Findings { get; set; }
        public int CleanupCount { get { return Findings.Count; } }
        public DateTime CheckedAt { get; private set; }
    }
}
