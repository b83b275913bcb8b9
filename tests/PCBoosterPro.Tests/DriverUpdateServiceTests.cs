/*
 * Checks the driver service against the WMI text data written by WriteWmiData. It counts signed
 * drivers, classes and makers, picks the devices with a problem code and builds the catalog and
 * vendor rows. It also checks that an install fails for both a catalog package and the
 * catalog-unavailable row. WriteWmiData is also called by the care and window tests, which rely on
 * it setting WMI_STUB_DATA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class DriverUpdateServiceTests
    {
        /// <summary>
        /// Six devices, two with a problem code (28 = no driver), four signed drivers from three
        /// makers and one unsigned driver, in the System.Management stand-in's format.
        /// </summary>
        internal static string WriteWmiData(string scratch)
        {
            string path = Path.Combine(scratch, "wmi.txt");
            // Sections start with a bracketed class name and hold one Name=Value pair per line
            // until the next section.
            File.WriteAllText(path, String.Join(Environment.NewLine,
                "[Win32_PnPEntity]", "Name=NVIDIA GeForce RTX 3060", @"DeviceID=PCI\VEN_10DE&DEV_2503", "Manufacturer=NVIDIA", "PNPClass=Display", "ConfigManagerErrorCode=28",
                "[Win32_PnPEntity]", "Name=Realtek High Definition Audio", @"DeviceID=HDAUDIO\FUNC_01", "Manufacturer=Realtek", "PNPClass=MEDIA", "ConfigManagerErrorCode=10",
                "[Win32_PnPEntity]", "Name=Intel Ethernet", @"DeviceID=PCI\VEN_8086", "Manufacturer=Intel", "PNPClass=Net", "ConfigManagerErrorCode=0",
                "[Win32_PnPEntity]", "Name=HP LaserJet", @"DeviceID=USBPRINT\HP", "Manufacturer=HP", "PNPClass=Printer", "ConfigManagerErrorCode=0",
                "[Win32_PnPEntity]", "Name=USB Root Hub", @"DeviceID=USB\ROOT_HUB30", "Manufacturer=(Standard USB Host Controller)", "PNPClass=USB", "ConfigManagerErrorCode=0",
                "[Win32_PnPEntity]", "Name=HID Keyboard", @"DeviceID=HID\VID_046D", "Manufacturer=(Standard keyboards)", "PNPClass=Keyboard", "ConfigManagerErrorCode=0",
                "[Win32_PnPSignedDriver]", "Manufacturer=NVIDIA", "DeviceClass=DISPLAY", "IsSigned=True",
                "[Win32_PnPSignedDriver]", "Manufacturer=Intel", "DeviceClass=NET", "IsSigned=True",
                "[Win32_PnPSignedDriver]", "Manufacturer=intel", "DeviceClass=SYSTEM", "IsSigned=True",
                "[Win32_PnPSignedDriver]", "Manufacturer=Realtek", "DeviceClass=MEDIA", "IsSigned=True",
                "[Win32_PnPSignedDriver]", "Manufacturer=Contoso", "DeviceClass=PRINTER", "IsSigned=False"));
            // Setting WMI_STUB_DATA here lets every caller use the data without further setup; the
            // variable stays set after the call returns.
            Environment.SetEnvironmentVariable("WMI_STUB_DATA", path);
            return path;
        }

        [Fact]
        public async Task DriverScanReadsDevicesAndDriversAndReportsTheCatalogUnavailable()
        {
            WriteWmiData(Stubs.NewScratch());

            InstalledDriverSummary summary = DriverUpdateService.GetInstalledSummary();
            // Four drivers have IsSigned=True, and the unsigned one is not counted; those four
            // have four distinct classes.
            Assert.Equal(4, summary.SignedDrivers);
            Assert.Equal(4, summary.DeviceClasses);
            // The four signed drivers name three makers because two names differ only in letter
            // case, so makers are counted without regard to case.
            Assert.Equal(3, summary.Manufacturers);

            List<DeviceDriverState> states = DriverUpdateService.ScanDeviceStates();
            // Only the two devices with a non-zero ConfigManagerErrorCode are returned, in data
            // order: code 28 reads as a missing driver and code 10 is shown with its number.
            Assert.Equal(new[] { "Driver missing", "Device problem (code 10)" }, states.Select(s => s.Issue).ToArray());
            Assert.Equal(new[] { "NVIDIA GeForce RTX 3060", "Realtek High Definition Audio" }, states.Select(s => s.Name).ToArray());

            List<DriverUpdateInfo> drivers = await DriverUpdateService.ScanAvailableDriversAsync(states, true);
            Assert.Equal(2, drivers.Count);
            // The first row reports the update catalog as unavailable.
            Assert.Equal("Unavailable", drivers[0].Status);
            Assert.Equal("Microsoft Update Catalog", drivers[0].Source);
            // Realtek has no official source, so only the NVIDIA device gets a vendor row.
            Assert.Equal("NVIDIA GeForce RTX 3060", drivers[1].Name);
            Assert.Equal("NVIDIA", drivers[1].Source);
            Assert.Equal("Driver missing", drivers[1].Status);
            Assert.Equal("NVIDIA official support", DriverUpdateService.VendorSourceLabel(drivers[1].Source));
            Assert.True(DriverUpdateService.VendorSourcesEnabled);
        }
        [Fact]
        public async Task InstallDriversRunsTheWorkerPerCatalogRowAndReportsTheUnavailableCatalog()
        {
            Environment.CurrentDirectory = Stubs.NewScratch();
            // UpdateId and RevisionNumber make this a catalog package the install worker is run
            // for; the second row has neither and carries only Notes.
            DriverUpdateInfo package = new DriverUpdateInfo { Name = "Contoso NIC", Source = "Microsoft Update Catalog", UpdateId = "abc-123", RevisionNumber = 1 };
            DriverUpdateInfo unavailable = new DriverUpdateInfo { Name = "Microsoft Update Catalog unavailable", Source = "Microsoft Update Catalog", Notes = "agent missing" };

            DriverInstallResult result = await DriverUpdateService.InstallDriversAsync(new List<DriverUpdateInfo> { package, unavailable });

            // Neither row installs, so the result fails with none completed and both names in
            // FailedText, joined by a comma in list order.
            Assert.False(result.Succeeded);
            Assert.Equal(0, result.Completed);
            Assert.Equal(2, result.SelectedCount);
            Assert.Equal("Contoso NIC, Microsoft Update Catalog unavailable", result.FailedText);
            // The Notes of the unavailable row become the download error text.
            Assert.Equal("agent missing", result.DownloadErrorText);
            // The worker ran (--install-driver) and sent back why the Windows Update Agent failed.
            Assert.Contains("Contoso NIC: The signed driver could not be installed.", result.Detail);
        }
    }
}
