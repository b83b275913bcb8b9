/*
 * Finds driver work for a Windows PC and installs Microsoft Update driver packages. Catalog
 * searches go through the Windows Update Agent COM objects, whose references are released in
 * finally blocks, while WMI queries supply problem devices and a signed-driver summary.
 * ScanAvailableDriversAsync merges catalog packages with rows that send devices to their maker's
 * support site, and stores its vendor flag in VendorSourcesEnabled for the parameterless overload.
 * InstallDriversAsync opens the sites for vendor rows and hands catalog rows to InstallElevated,
 * which relaunches this executable elevated, waits for it, and reads the outcome from a temp file
 * in the three-line format that WriteWorkerResult writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// All members are static; the only state kept between calls is VendorSourcesEnabled, which is
    /// set each time the two-argument ScanAvailableDriversAsync runs.
    /// </summary>
    internal static class DriverUpdateService
    {
        /// <summary>
        /// Runs an online Windows Update Agent search for driver updates that are neither installed
        /// nor hidden, and copies each result's fields into a DriverUpdateInfo. It throws when the
        /// agent's ProgID is not registered or the search fails; ScanAvailableDriversAsync turns
        /// that exception into a single "unavailable" row.
        /// </summary>
        public static List<DriverUpdateInfo> ScanMicrosoftCatalog()
        {
            // Declared as object outside the try so the finally block can release whichever COM
            // objects were created before a failure; ReleaseCom skips the ones still null.
            object session = null;
            object searcher = null;
            object output = null;

            try
            {
                Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (sessionType == null)
                {
                    throw new InvalidOperationException("Windows Update Agent is not available on this PC.");
                }

                session = Activator.CreateInstance(sessionType);
                dynamic updateSession = session;
                updateSession.ClientApplicationID = "raldaLia PC Booster Pro";
                searcher = updateSession.CreateUpdateSearcher();
                dynamic updateSearcher = searcher;
                // Online = true sends the search to the update server instead of relying only on
                // data the agent has already cached.
                updateSearcher.Online = true;
                updateSearcher.ServerSelection = 2; // Windows Update servers.
                // InstallMicrosoftCatalogDriver uses the same criteria string, so the row chosen
                // here can be found again there by its ID.
                output = updateSearcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");

                List<DriverUpdateInfo> updates = new List<DriverUpdateInfo>();
                dynamic results = output;
                // Count is converted once from the dynamic COM value, and the collection is then
                // indexed with Item(index) rather than enumerated.
                int count = Convert.ToInt32(results.Updates.Count);
                for (int index = 0; index < count; index++)
                {
                    // The inner finally releases each item even when reading it throws, so one bad
                    // entry does not keep its COM reference alive; an exception the Safe helpers
                    // don't catch still propagates and ends the scan.
                    object candidate = results.Updates.Item(index);
                    try
                    {
                        dynamic update = candidate;
                        DriverUpdateInfo info = new DriverUpdateInfo();
                        // The Safe helpers swallow any COM or binder error for one property, so a
                        // missing field becomes an empty string, 0 or false instead of dropping
                        // the whole row.
                        info.Title = SafeString(() => update.Title);
                        info.Manufacturer = SafeString(() => update.DriverManufacturer);
                        info.Model = SafeString(() => update.DriverModel);
                        info.DriverClass = SafeString(() => update.DriverClass);
                        info.Version = SafeString(() => update.DriverVerVersion);
                        info.DownloadBytes = SafeLong(() => update.MaxDownloadSize);
                        info.Downloaded = SafeBool(() => update.IsDownloaded);
                        // UpdateID together with RevisionNumber is what InstallElevated puts on
                        // the worker command line and what InstallMicrosoftCatalogDriver matches
                        // against.
                        info.UpdateId = SafeString(() => update.Identity.UpdateID);
                        // A revision of 0 stands for "not read"; InstallMicrosoftCatalogDriver
                        // treats a requested revision of 0 as matching any revision of the same
                        // UpdateID.
                        try { info.RevisionNumber = Convert.ToInt32(update.Identity.RevisionNumber); }
                        catch { info.RevisionNumber = 0; }
                        // ReleaseDate stays null when the date is missing or can't be converted;
                        // the scan's Notes text only appends a release date when one is present.
                        try { info.ReleaseDate = Convert.ToDateTime(update.DriverVerDate); }
                        catch { info.ReleaseDate = null; }
                        updates.Add(info);
                    }
                    finally
                    {
                        ReleaseCom(candidate);
                    }
                }
                return updates;
            }
            finally
            {
                // Released in reverse order of creation: search result, then searcher, then
                // session.
                ReleaseCom(output);
                ReleaseCom(searcher);
                ReleaseCom(session);
            }
        }

        /// <summary>
        /// Counts signed drivers from Win32_PnPSignedDriver and the distinct manufacturers and
        /// device classes among them, compared case-insensitively with blank values skipped. Any
        /// WMI failure is swallowed, so the summary then holds whatever was counted before the
        /// error, possibly all zeros.
        /// </summary>
        public static InstalledDriverSummary GetInstalledSummary()
        {
            HashSet<string> classes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> manufacturers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, DeviceClass FROM Win32_PnPSignedDriver WHERE IsSigned=True"))
                {
                    foreach (ManagementObject driver in searcher.Get())
                    {
                        count++;
                        string manufacturer = Convert.ToString(driver["Manufacturer"]);
                        string deviceClass = Convert.ToString(driver["DeviceClass"]);
                        if (!String.IsNullOrWhiteSpace(manufacturer)) manufacturers.Add(manufacturer);
                        if (!String.IsNullOrWhiteSpace(deviceClass)) classes.Add(deviceClass);
                    }
                }
            }
            catch { }
            // Example: three drivers whose manufacturers are "Vendor A", "vendor a" and an empty
            // string give SignedDrivers = 3 and Manufacturers = 1, because the set ignores case
            // and the blank value is not added.
            return new InstalledDriverSummary { SignedDrivers = count, DeviceClasses = classes.Count, Manufacturers = manufacturers.Count };
        }

        /// <summary>
        /// Lists each Plug and Play device whose ConfigManagerErrorCode is non-zero. Unlike
        /// GetInstalledSummary, WMI errors here are not caught and reach the caller. The flag only
        /// chooses the VendorSource text: the maker's official tool name, or plain "Windows
        /// Update".
        /// </summary>
        public static List<DeviceDriverState> ScanDevicesNeedingDrivers(bool includeOfficialVendorSources)
        {
            List<DeviceDriverState> problems = new List<DeviceDriverState>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, DeviceID, Manufacturer, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity"))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    int errorCode;
                    // A missing or non-numeric code becomes 0, which then counts as a healthy
                    // device and is skipped.
                    try { errorCode = Convert.ToInt32(device["ConfigManagerErrorCode"]); }
                    catch { errorCode = 0; }
                    if (errorCode == 0) continue;
                    // Kept raw so GetOfficialVendorSource sees the real value even when the row
                    // shows the "Unknown manufacturer" placeholder; an empty value falls through
                    // to the generic support text.
                    string manufacturer = Convert.ToString(device["Manufacturer"]);
                    // Code 28 is the Configuration Manager code for a device with no driver
                    // installed; every other non-zero code is reported by its number.
                    problems.Add(new DeviceDriverState
                    {
                        Name = String.IsNullOrWhiteSpace(Convert.ToString(device["Name"])) ? "Unknown device" : Convert.ToString(device["Name"]),
                        DeviceId = Convert.ToString(device["DeviceID"]),
                        Manufacturer = String.IsNullOrWhiteSpace(manufacturer) ? "Unknown manufacturer" : manufacturer,
                        DeviceClass = String.IsNullOrWhiteSpace(Convert.ToString(device["PNPClass"])) ? "Other" : Convert.ToString(device["PNPClass"]),
                        ErrorCode = errorCode,
                        Status = errorCode == 28 ? "Driver missing" : "Device problem (code " + errorCode + ")",
                        VendorSource = includeOfficialVendorSources ? GetOfficialVendorSource(manufacturer) : "Windows Update"
                    });
                }
            }
            return problems;
        }

        /// <summary>
        /// Installs one catalog package by starting this same executable again with the runas verb,
        /// which raises the Windows elevation prompt, passing "--install-driver &lt;id&gt;
        /// &lt;revision&gt; &lt;result file&gt;". It blocks until that process exits and then reads
        /// the outcome from the result file. Each failure, a declined prompt included, comes back
        /// as a DriverInstallResult with Success false rather than as an exception.
        /// </summary>
        public static DriverInstallResult InstallElevated(DriverUpdateInfo update, Action<string> report)
        {
            // Rows without an UpdateId, such as vendor rows or the "unavailable" placeholder, stop
            // here before any prompt appears.
            if (update == null || String.IsNullOrWhiteSpace(update.UpdateId))
                return new DriverInstallResult { Message = "The selected row does not contain an installable signed driver package." };
            // A new GUID in "N" format (32 hex digits, no dashes) gives each call its own file
            // name, so two installs do not share a result file.
            string resultPath = Path.Combine(Path.GetTempPath(), "raldalia-driver-" + Guid.NewGuid().ToString("N") + ".result");
            try
            {
                if (report != null) report("Requesting permission to install the signed driver…");
                ProcessStartInfo info = new ProcessStartInfo(System.Reflection.Assembly.GetExecutingAssembly().Location,
                    "--install-driver " + Quote(update.UpdateId) + " " + update.RevisionNumber + " " + Quote(resultPath));
                // The runas verb only takes effect with UseShellExecute = true, which starts the
                // process through the shell rather than creating it directly.
                info.UseShellExecute = true; info.Verb = "runas"; info.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process elevated = Process.Start(info))
                {
                    if (report != null) report("Downloading and installing the selected signed driver inside PC Booster Pro…");
                    // Waits with no timeout, so the calling thread stays blocked for as long as
                    // the elevated process runs.
                    elevated.WaitForExit();
                    if (!File.Exists(resultPath))
                        return new DriverInstallResult { Message = "The driver installer did not return a result. Windows may have cancelled the permission request." };
                }
                // The finally below deletes the result file on every path, including after it has
                // been read successfully.
                return ReadWorkerResult(resultPath);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 is the Win32 "operation cancelled" code that Process.Start raises when the
                // user declines the elevation prompt.
                return new DriverInstallResult { Message = ex.NativeErrorCode == 1223 ? "Driver installation was cancelled at the Windows permission prompt." : "Windows could not start the protected driver installer. " + ex.Message };
            }
            catch (Exception ex)
            {
                return new DriverInstallResult { Message = "Driver installation could not start. " + ex.Message };
            }
            finally { try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch { } }
        }

        /// <summary>
        /// Repeats the catalog search, picks the update whose UpdateID matches case-insensitively
        /// and whose revision matches unless revisionNumber is 0, accepts its licence, downloads it
        /// if needed and installs it through the agent. Its parameters take the same ID and
        /// revision that InstallElevated places on the worker command line.
        /// </summary>
        public static DriverInstallResult InstallMicrosoftCatalogDriver(string updateId, int revisionNumber, Action<string> report)
        {
            // All COM objects are declared up front so the finally can release each one that was
            // created, whatever step failed.
            object session = null, searcher = null, results = null, downloaderObject = null, downloadResult = null, updateCollection = null, installer = null, installResult = null, target = null;
            try
            {
                Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                Type updateCollectionType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
                if (sessionType == null || updateCollectionType == null)
                    return new DriverInstallResult { Message = "The signed Microsoft driver engine is unavailable on this PC." };
                session = Activator.CreateInstance(sessionType);
                dynamic updateSession = session;
                updateSession.ClientApplicationID = "raldaLia PC Booster Pro";
                searcher = updateSession.CreateUpdateSearcher();
                dynamic updateSearcher = searcher;
                updateSearcher.Online = true;
                updateSearcher.ServerSelection = 2;
                if (report != null) report("Locating the reviewed signed driver package…");
                results = updateSearcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");
                dynamic found = results;
                int count = Convert.ToInt32(found.Updates.Count);
                for (int index = 0; index < count; index++)
                {
                    object candidate = found.Updates.Item(index);
                    // Each candidate is read through a fresh dynamic cast; non-matching items are
                    // released at once, so only the chosen one stays alive as target.
                    string id = SafeString(() => ((dynamic)candidate).Identity.UpdateID);
                    int revision;
                    try { revision = Convert.ToInt32(((dynamic)candidate).Identity.RevisionNumber); }
                    catch { revision = 0; }
                    // Example: a request with revision 0 takes the first update with the same ID
                    // whatever its revision; a request with revision 5 only takes an update at
                    // revision 5.
                    if (String.Equals(id, updateId, StringComparison.OrdinalIgnoreCase) && (revisionNumber == 0 || revision == revisionNumber))
                    {
                        target = candidate;
                        break;
                    }
                    ReleaseCom(candidate);
                }
                // Reached when no update in the fresh search has the requested ID and revision.
                if (target == null)
                    return new DriverInstallResult { Message = "The selected driver is no longer available. Run the Driver Center scan again." };
                dynamic update = target;
                // A failure to read or accept the licence is ignored and the install is still
                // attempted.
                try { if (!Convert.ToBoolean(update.EulaAccepted)) update.AcceptEula(); } catch { }
                // The agent's downloader and installer both take a collection, so the single
                // update is wrapped in a new UpdateColl.
                updateCollection = Activator.CreateInstance(updateCollectionType);
                dynamic selected = updateCollection;
                selected.Add(update);
                // The download step is skipped when the package is already present; a download
                // that returns another code is still accepted if the update now reports
                // IsDownloaded.
                if (!SafeBool(() => update.IsDownloaded))
                {
                    if (report != null) report("Downloading the signed driver package…");
                    downloaderObject = updateSession.CreateUpdateDownloader();
                    dynamic downloader = downloaderObject;
                    downloader.Updates = updateCollection;
                    downloadResult = downloader.Download();
                    int downloadCode = Convert.ToInt32(((dynamic)downloadResult).ResultCode);
                    // OperationResultCode: 2 = Succeeded, 3 = SucceededWithErrors.
                    if (downloadCode != 2 && downloadCode != 3 && !SafeBool(() => update.IsDownloaded))
                        return new DriverInstallResult { Message = "The signed driver download failed (result " + downloadCode + "). Check the connection and try again." };
                }
                if (report != null) report("Installing the driver and asking Windows to refresh the device…");
                installer = updateSession.CreateUpdateInstaller();
                dynamic driverInstaller = installer;
                driverInstaller.Updates = updateCollection;
                installResult = driverInstaller.Install();
                int code = Convert.ToInt32(((dynamic)installResult).ResultCode);
                bool rebootRequired = SafeBool(() => ((dynamic)installResult).RebootRequired);
                // Index 0 is the only update in the collection, so its own result code decides
                // success.
                dynamic updateResult = ((dynamic)installResult).GetUpdateResult(0);
                int updateCode = Convert.ToInt32(updateResult.ResultCode);
                // HResult is held as an int so that ToString("X8") below prints it as eight hex
                // digits, negative values in their 32-bit two's-complement form.
                int hResult = Convert.ToInt32(updateResult.HResult);
                ReleaseCom(updateResult);
                // OperationResultCode: 2 = Succeeded, 3 = SucceededWithErrors.
                bool succeeded = updateCode == 2 || (updateCode == 3 && code == 2);
                return new DriverInstallResult
                {
                    Success = succeeded,
                    RebootRequired = rebootRequired,
                    Message = succeeded
                        ? (rebootRequired ? "The driver was installed. Restart Windows to finish applying it." : "The driver was installed successfully and the device can use it now.")
                        : "Windows could not install this driver (result " + updateCode + ", 0x" + hResult.ToString("X8") + ").",
                };
            }
            catch (Exception ex) { return new DriverInstallResult { Message = "The signed driver could not be installed. " + ex.Message }; }
            finally
            {
                // Release runs from the last object created back to the session; ReleaseCom skips
                // the ones that are still null.
                ReleaseCom(installResult); ReleaseCom(installer); ReleaseCom(downloadResult);
                ReleaseCom(downloaderObject); ReleaseCom(updateCollection); ReleaseCom(target);
                ReleaseCom(results); ReleaseCom(searcher); ReleaseCom(session);
            }
        }

        /// <summary>
        /// Writes the three lines ReadWorkerResult parses: success flag, reboot flag (each "1" or
        /// "0"), then the message as Base64 of its UTF-8 bytes, which keeps a multi-line message on
        /// one line. Example: success, no reboot, message "OK" gives "1", "0", "T0s=".
        /// </summary>
        public static void WriteWorkerResult(string path, DriverInstallResult result)
        {
            string message = Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Message ?? String.Empty));
            File.WriteAllLines(path, new[] { result.Success ? "1" : "0", result.RebootRequired ? "1" : "0", message });
        }

        /// <summary>
        /// Any flag text other than "1" reads as false. Fewer than three lines gives a failure
        /// result; an undecodable third line keeps the flags but replaces the message.
        /// </summary>
        private static DriverInstallResult ReadWorkerResult(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 3) return new DriverInstallResult { Message = "The driver installer returned an incomplete result." };
            string message;
            try { message = Encoding.UTF8.GetString(Convert.FromBase64String(lines[2])); }
            catch { message = "The driver installer returned an unreadable result."; }
            return new DriverInstallResult { Success = lines[0] == "1", RebootRequired = lines[1] == "1", Message = message };
        }

        /// <summary>
        /// Wraps the value in double quotes and puts a backslash before each inner quote; null
        /// becomes an empty quoted string. Example: ab"c becomes "ab\"c".
        /// </summary>
        private static string Quote(string value) { return "\"" + (value ?? String.Empty).Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// Skips null and non-COM objects, then drops every runtime wrapper reference at once with
        /// FinalReleaseComObject; errors are swallowed so cleanup inside finally blocks never
        /// throws.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value == null || !Marshal.IsComObject(value)) return;
            try { Marshal.FinalReleaseComObject(value); }
            catch { }
        }

        /// <summary>
        /// Maps a manufacturer string to the name of that maker's driver tool or support page with
        /// lowercase substring checks in a fixed order, so the first match wins when a name holds
        /// more than one key. Anything unmatched, null included, gets the generic text. The
        /// two-letter check needs an exact match or those letters followed by a space, so a longer
        /// word merely containing them is not taken.
        /// </summary>
        public static string GetOfficialVendorSource(string manufacturer)
        {
            string value = (manufacturer ?? String.Empty).ToLowerInvariant();
            if (value.Contains("dell") || value.Contains("alienware")) return "Dell Command Update";
            if (value.Contains("hewlett") || value == "hp" || value.StartsWith("hp ")) return "HP Image Assistant";
            if (value.Contains("lenovo")) return "Lenovo System Update";
            if (value.Contains("intel")) return "Intel Driver & Support Assistant";
            if (value.Contains("amd") || value.Contains("advanced micro")) return "AMD official support";
            if (value.Contains("nvidia")) return "NVIDIA official support";
            return "Device manufacturer's official support";
        }

        /// <summary>
        /// Source value of catalog rows; InstallDriversAsync uses it to tell catalog rows from
        /// vendor rows.
        /// </summary>
        private const string CatalogSource = "Microsoft Update Catalog";

        /// <summary>
        /// The official driver sites the vendor rows open. Intel is the only "OEM" maker that
        /// GetOfficialVendorSource names without a row of its own.
        /// </summary>
        private static readonly Dictionary<string, string> OfficialSites = new Dictionary<string, string>
        {
            { "NVIDIA", "https://www.nvidia.com/Download/index.aspx" },
            { "AMD", "https://www.amd.com/en/support" },
            { "Original manufacturer (HP)", "https://support.hp.com/drivers" },
            { "Original manufacturer (Dell)", "https://www.dell.com/support/home" },
            { "Original manufacturer (Lenovo)", "https://support.lenovo.com" },
            { "Original manufacturer (ASUS)", "https://www.asus.com/support/" },
            { "Original manufacturer (Acer)", "https://www.acer.com/support" },
            { "Original manufacturer (OEM)", "https://www.intel.com/content/www/us/en/support/detect.html" }
        };

        /// <summary>
        /// Whether the last driver scan included the OEM sources beyond NVIDIA and AMD.
        /// </summary>
        public static bool VendorSourcesEnabled { get; private set; }

        /// <summary>
        /// Turns a row's Source into display text: the catalog constant gets its own label, an
        /// "Original manufacturer (X)" key is reduced to X, and the rest goes through
        /// GetOfficialVendorSource. Example: "Original manufacturer (OEM)" becomes "OEM", and "oem"
        /// matches no key, so the generic support text comes back.
        /// </summary>
        public static string VendorSourceLabel(string source)
        {
            if (source == CatalogSource) return "Microsoft signed catalog";
            // "Original manufacturer (HP)" names its maker in brackets.
            string maker = (source ?? String.Empty).StartsWith("Original manufacturer (") ? source.Substring(23).TrimEnd(')') : source;
            return GetOfficialVendorSource(maker);
        }

        /// <summary>
        /// Returns null when the maker has no official driver source.
        /// </summary>
        private static string VendorSourceOf(string manufacturer)
        {
            // Builds on GetOfficialVendorSource so both share one set of name rules, and returns
            // the matching OfficialSites key. Each key returned here has to exist in
            // OfficialSites, since the scan and the install look it up with the indexer.
            string official = GetOfficialVendorSource(manufacturer);
            string value = (manufacturer ?? String.Empty).ToLowerInvariant();
            if (official.StartsWith("NVIDIA")) return "NVIDIA";
            if (official.StartsWith("AMD")) return "AMD";
            if (official.StartsWith("HP")) return "Original manufacturer (HP)";
            if (official.StartsWith("Dell")) return "Original manufacturer (Dell)";
            if (official.StartsWith("Lenovo")) return "Original manufacturer (Lenovo)";
            if (value.Contains("asus")) return "Original manufacturer (ASUS)";
            if (value.Contains("acer")) return "Original manufacturer (Acer)";
            // The last named branch of GetOfficialVendorSource maps to the OEM key; every other
            // maker gets null and no vendor row.
            return official.StartsWith("Intel") ? "Original manufacturer (OEM)" : null;
        }

        /// <summary>
        /// Always asks for official vendor sources; that flag only changes the VendorSource text on
        /// each device state.
        /// </summary>
        public static List<DeviceDriverState> ScanDeviceStates()
        {
            return ScanDevicesNeedingDrivers(true);
        }

        /// <summary>
        /// Scans devices and reuses VendorSourcesEnabled from the previous scan, false until one
        /// has run, as the include flag. Task.Run's Func&lt;Task&lt;T&gt;&gt; overload unwraps the
        /// inner task, so the caller gets the driver list rather than a nested task.
        /// </summary>
        public static Task<List<DriverUpdateInfo>> ScanAvailableDriversAsync()
        {
            return Task.Run(() => ScanAvailableDriversAsync(ScanDeviceStates(), VendorSourcesEnabled));
        }

        /// <summary>
        /// Microsoft catalog packages install in the app. Devices whose maker has an official site
        /// get a row that opens it: NVIDIA and AMD always, the other makers when vendor sources are
        /// on. When the catalog cannot be searched, one row says so and the device rows still
        /// come back.
        /// </summary>
        public static Task<List<DriverUpdateInfo>> ScanAvailableDriversAsync(List<DeviceDriverState> states, bool includeVendorSources)
        {
            // Set before the task starts, so the flag is updated even if the caller never awaits
            // the result.
            VendorSourcesEnabled = includeVendorSources;
            return Task.Run(delegate
            {
                List<DriverUpdateInfo> drivers = new List<DriverUpdateInfo>();
                try
                {
                    // The catalog search comes first; if it throws, one placeholder row replaces
                    // all catalog rows and the device rows are still added.
                    foreach (DriverUpdateInfo update in ScanMicrosoftCatalog())
                    {
                        // The agent's Model is preferred over Title for the visible name when it
                        // is not blank.
                        update.Name = String.IsNullOrWhiteSpace(update.Model) ? update.Title : update.Model;
                        update.Source = CatalogSource; update.Status = "Ready to install"; update.InstalledAt = "in app"; update.MachineWide = "True";
                        update.Notes = "Signed package from the Microsoft Update Catalog" + (update.ReleaseDate.HasValue ? ", released " + update.ReleaseDate.Value.ToShortDateString() : "") + ".";
                        drivers.Add(update);
                    }
                }
                catch (Exception ex)
                {
                    drivers.Add(new DriverUpdateInfo { Name = "Microsoft Update Catalog unavailable", Manufacturer = "Microsoft", Version = "—", InstalledAt = "not checked", Source = CatalogSource, Status = "Unavailable", MachineWide = "False", Notes = "The Microsoft Update Catalog could not be searched on this PC. " + ex.Message });
                }
                // Each device gets a vendor row only if its manufacturer maps to an OfficialSites
                // key; states must not be null.
                foreach (DeviceDriverState state in states)
                {
                    string source = VendorSourceOf(state.Manufacturer);
                    // With includeVendorSources false, a device mapping to an "Original
                    // manufacturer (…)" key is skipped, while one mapping to either of the two
                    // keys without that prefix is kept.
                    if (source == null || (!includeVendorSources && source != "NVIDIA" && source != "AMD")) continue;
                    drivers.Add(new DriverUpdateInfo { Name = state.Name, Manufacturer = state.Manufacturer, DeviceClass = state.DeviceClass, Version = "Latest", InstalledAt = "official site", Source = source, Status = state.Status, MachineWide = "False", Notes = state.Status + " (" + state.DeviceId + "). Get the driver from " + OfficialSites[source] });
                }
                return drivers;
            });
        }

        /// <summary>
        /// Catalog packages install one by one through InstallElevated; vendor rows open the
        /// maker's official site. A catalog row that the scan could not fill gives DownloadErrorText.
        /// </summary>
        public static Task<DriverInstallResult> InstallDriversAsync(List<DriverUpdateInfo> updates)
        {
            // Works through the list in order on one background thread; each catalog install waits
            // for its own prompt and worker process, so installs never overlap.
            return Task.Run(delegate
            {
                DriverInstallResult total = new DriverInstallResult { SelectedCount = updates.Count };
                List<string> failed = new List<string>();
                List<string> details = new List<string>();
                foreach (DriverUpdateInfo update in updates)
                {
                    // Any non-catalog row is treated as a vendor row: its Source is used as an
                    // OfficialSites key and the site opens in the shell's default handler. Opening
                    // a site adds to the details but never to Completed.
                    if (update.Source != CatalogSource)
                    {
                        try { Process.Start(new ProcessStartInfo(OfficialSites[update.Source]) { UseShellExecute = true }); details.Add(update.Name + ": opened " + OfficialSites[update.Source]); }
                        catch (Exception ex) { failed.Add(update.Name); details.Add(update.Name + ": could not open " + OfficialSites[update.Source] + ". " + ex.Message); }
                        continue;
                    }
                    // A catalog row without UpdateId, such as the placeholder, passes its Notes,
                    // which carry the scan error, into DownloadErrorText; InstallElevated then
                    // returns a failure for it.
                    if (String.IsNullOrWhiteSpace(update.UpdateId)) total.DownloadErrorText = update.Notes;
                    DriverInstallResult result = InstallElevated(update, null);
                    details.Add(update.Name + ": " + result.Message);
                    // A failure does not stop the loop; the remaining rows are still tried.
                    if (!result.Success) { failed.Add(update.Name); continue; }
                    total.Completed++;
                    if (result.RebootRequired) total.RestartCount++;
                }
                // Success needs every row, vendor rows included, to go through without error.
                // Example: two catalog installs that succeed, one needing a restart, plus one
                // vendor site opened give "2 of 3 driver packages installed", Success true and
                // RestartCount 1.
                total.Success = failed.Count == 0;
                total.RebootRequired = total.RestartCount > 0;
                total.FailedText = failed.Count == 0 ? "none" : String.Join(", ", failed);
                total.Detail = String.Join(Environment.NewLine, details);
                // "N0" adds digit grouping and no decimals, so 1234 shows as "1,234" in cultures
                // that group with commas.
                total.Message = total.Completed.ToString("N0") + " of " + updates.Count.ToString("N0") + " driver packages installed";
                return total;
            });
        }

        /// <summary>
        /// Each helper evaluates the getter inside try, so a failing COM property or a value that
        /// can't be converted yields the default: empty string, 0 or false. Convert.ToString of
        /// null also gives an empty string.
        /// </summary>
        private static string SafeString(Func<object> getter) { try { return Convert.ToString(getter()); } catch { return String.Empty; } }
        private static long SafeLong(Func<object> getter) { try { return Convert.ToInt64(getter()); } catch { return 0; } }
        private static bool SafeBool(Func<object> getter) { try { return Convert.ToBoolean(getter()); } catch { return false; } }
    }
}
