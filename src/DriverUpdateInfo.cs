using System;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// One signed driver package offered for a device, from the Microsoft catalog or a vendor.
    /// </summary>
    internal sealed class DriverUpdateInfo
    {
        public string Title { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string DriverClass { get; set; }
        public string Version { get; set; }
        public long DownloadBytes { get; set; }
        public bool Downloaded { get; set; }
        public string UpdateId { get; set; }
        public int RevisionNumber { get; set; }
        public DateTime? ReleaseDate { get; set; }
        public string Name { get; set; }
        public string DeviceClass { get { return DriverClass; } set { DriverClass = value; } }
        public string Source { get; set; }
        public string Status { get; set; }
        public string Notes { get; set; }
        /// <summary>Where the package installs: "in app" (catalog) or "official site" (vendor).</summary>
        public string InstalledAt { get; set; }
        public string MachineWide { get; set; }
    }

    /// <summary>
    /// A device that Windows reports with a problem code.
    /// </summary>
    internal sealed class DeviceDriverState
    {
        public string Name { get; set; }
        public string DeviceId { get; set; }
        public string Manufacturer { get; set; }
        public string DeviceClass { get; set; }
        public int ErrorCode { get; set; }
        public string Status { get; set; }
        public string VendorSource { get; set; }
        public string Issue { get { return Status; } }
    }

    internal sealed class DriverInstallResult
    {
        public bool Success { get; set; }
        public bool RebootRequired { get; set; }
        public string Message { get; set; }
        public bool Succeeded { get { return Success; } }
        public bool RestartRequired { get { return RebootRequired; } }
        public int Completed { get; set; }
        public int SelectedCount { get; set; }
        public int RestartCount { get; set; }
        public string Detail { get; set; }
        public string FailedText { get; set; }
        public string DownloadErrorText { get; set; } = String.Empty;
    }

    internal sealed class InstalledDriverSummary
    {
        public int SignedDrivers { get; set; }
        public int DeviceClasses { get; set; }
        public int Manufacturers { get; set; }
    }
}
