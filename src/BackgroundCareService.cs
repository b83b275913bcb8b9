/*
 * Stores per-user background-care settings and the last scan's counts under a current-user
 * registry key, and adds or removes a per-user Run entry that launches the executable with a
 * background flag. Scan runs the junk, software-update, driver-catalog and device-problem checks
 * in parallel and waits up to 30 seconds for them. For any check that did not finish, it keeps the
 * count from the previously stored result, then persists the merged counts. The online
 * driver-catalog check lives in a lock-guarded static task, so a slow check started by one scan
 * can be picked up by a later one instead of being started again. Whether a suggestion may be
 * shown depends on the enabled flag, a pause timestamp and a 24-hour cooldown, with each time
 * stored as a round-trip UTC string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    internal static class BackgroundCareService
    {
        /// <summary>
        /// 512 × 1024 × 1024 = 536,870,912 bytes, computed as a long; SelfTest uses exactly this
        /// amount to build a result that should count as having suggestions.
        /// </summary>
        public const long JunkSuggestionBytes = 512L * 1024L * 1024L;
        /// <summary>
        /// Per-user Run key and value name that WriteStartupRegistration writes or deletes.
        /// </summary>
        private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunValueName = "raldaLia PC Booster Pro";
        /// <summary>
        /// Parent of RegistryPath; PrepareForUninstall deletes this whole tree, which also removes
        /// every BackgroundCare value.
        /// </summary>
        private const string ProductRegistryPath = "Software\\raldaLia Clouds\\PC Booster Pro";
        private const string RegistryPath = "Software\\raldaLia Clouds\\PC Booster Pro\\BackgroundCare";
        /// <summary>
        /// IsAutoScanDue compares the time since LastScanUtc against this interval.
        /// </summary>
        private static readonly TimeSpan ScanInterval = TimeSpan.FromHours(12);
        private static readonly TimeSpan SuggestionCooldown = TimeSpan.FromHours(24);
        /// <summary>
        /// A catalog check that has been running longer than this and is not yet finished is not
        /// waited on by a new Scan.
        /// </summary>
        private static readonly TimeSpan DriverCheckInteractiveBudget = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Guards _activeDriverCheck and its start time; a null task means no catalog check is
        /// being shared, and the start time is reset to MinValue on release.
        /// </summary>
        private static readonly object DriverCheckSync = new object();
        private static Task<List<DriverUpdateInfo>> _activeDriverCheck;
        private static DateTime _activeDriverCheckStartedUtc;

        /// <summary>
        /// Writes 1 only for flags that are missing and leaves existing choices alone; when startup
        /// is enabled, the Run entry is rewritten on every call so it points at the current
        /// executable location.
        /// </summary>
        public static void EnsureDefaults()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (key.GetValue("StartupEnabled") == null)
                {
                    key.SetValue("StartupEnabled", 1, RegistryValueKind.DWord);
                }
                if (key.GetValue("SuggestionsEnabled") == null)
                {
                    key.SetValue("SuggestionsEnabled", 1, RegistryValueKind.DWord);
                }
            }
            if (StartupEnabled)
            {
                WriteStartupRegistration(true);
            }
        }

        public static bool StartupEnabled
        {
            get { return ReadDword("StartupEnabled", 1) == 1; }
        }

        public static bool SuggestionsEnabled
        {
            get { return ReadDword("SuggestionsEnabled", 1) == 1; }
        }

        /// <summary>
        /// A missing or unparsable PauseUntilUtc means not paused; an expired pause is ignored
        /// rather than deleted.
        /// </summary>
        public static bool SuggestionsPaused
        {
            get
            {
                DateTime until;
                return TryReadUtc("PauseUntilUtc", out until) && until > DateTime.UtcNow;
            }
        }

        public static void SetStartupEnabled(bool enabled)
        {
            WriteDword("StartupEnabled", enabled ? 1 : 0);
            WriteStartupRegistration(enabled);
        }

        /// <summary>
        /// Enabling also clears any pending pause; disabling leaves the pause value as it is.
        /// </summary>
        public static void SetSuggestionsEnabled(bool enabled)
        {
            WriteDword("SuggestionsEnabled", enabled ? 1 : 0);
            if (enabled)
            {
                DeleteValue("PauseUntilUtc");
            }
        }

        /// <summary>
        /// A zero or negative duration stores a time that has already passed, so SuggestionsPaused
        /// is false at once; a duration that goes past DateTime.MaxValue makes Add throw.
        /// </summary>
        public static void PauseSuggestions(TimeSpan duration)
        {
            WriteString("PauseUntilUtc", DateTime.UtcNow.Add(duration).ToString("o"));
        }

        public static void ResumeSuggestions()
        {
            DeleteValue("PauseUntilUtc");
            SetSuggestionsEnabled(true);
        }

        /// <summary>
        /// A missing or unparsable timestamp makes a scan due; for example, a last scan at 08:00
        /// UTC makes the next one due at 20:00 UTC.
        /// </summary>
        public static bool IsAutoScanDue()
        {
            DateTime last;
            return !TryReadUtc("LastScanUtc", out last) || DateTime.UtcNow - last >= ScanInterval;
        }

        /// <summary>
        /// The enabled and pause checks come first; after that, the 24-hour cooldown only starts
        /// once the caller records a display with MarkSuggestionShown.
        /// </summary>
        public static bool CanShowSuggestion()
        {
            if (!SuggestionsEnabled || SuggestionsPaused)
            {
                return false;
            }
            DateTime last;
            return !TryReadUtc("LastSuggestionUtc", out last) || DateTime.UtcNow - last >= SuggestionCooldown;
        }

        public static void MarkSuggestionShown()
        {
            WriteString("LastSuggestionUtc", DateTime.UtcNow.ToString("o"));
        }

        public static bool CloseHintShown
        {
            get { return ReadDword("CloseHintShown", 0) == 1; }
        }

        public static void MarkCloseHintShown()
        {
            WriteDword("CloseHintShown", 1);
        }

        /// <summary>
        /// The Run entry is removed first, outside the try, so a failure there propagates before
        /// the tree is touched; a missing tree or any deletion error is ignored.
        /// </summary>
        public static void PrepareForUninstall()
        {
            WriteStartupRegistration(false);
            try { Registry.CurrentUser.DeleteSubKeyTree(ProductRegistryPath, false); } catch { }
        }

        public static BackgroundCareResult Scan()
        {
            return Scan(CancellationToken.None);
        }

        /// <summary>
        /// Throws OperationCanceledException before any work starts if the token is already
        /// cancelled.
        /// </summary>
        public static BackgroundCareResult Scan(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The junk scan has no try/catch, so its failure shows up as a faulted task, while the
            // other wrappers turn exceptions into a null result.
            Task<JunkScanResult> junkTask = Task.Run(delegate { return JunkCleanerService.Scan(); });
            Task<List<SoftwareUpdateInfo>> softwareTask = Task.Run(delegate
            {
                try { return SystemToolsService.HasWinget() ? SystemToolsService.GetSoftwareUpdates(cancellationToken, 28000) : new List<SoftwareUpdateInfo>(); }
                catch { return null; }
            });
            bool waitDriverCatalog;
            // May return a catalog task that an earlier Scan started and did not release.
            Task<List<DriverUpdateInfo>> driverTask = GetOrStartDriverCheck(out waitDriverCatalog);
            Task<List<DeviceDriverState>> problemTask = Task.Run(delegate
            {
                try { return DriverUpdateService.ScanDevicesNeedingDrivers(false); }
                catch { return null; }
            });

            // Keep faulted-cancelled scanner work observed. Forcing a scan stop must not create a later unobserved exception warning.
            foreach (Task task in new Task[] { junkTask, softwareTask, driverTask, problemTask })
            {
                // Reading the Exception property is what counts as observing the fault.
                task.ContinueWith(delegate(Task faulted) { GC.KeepAlive(faulted.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
            }

            // The driver task joins the wait only when ShouldWaitForDriverCheck allowed it; an
            // older unfinished check is left running without holding up this scan.
            List<Task> interactiveTasks = new List<Task> { junkTask, softwareTask, problemTask };
            if (waitDriverCatalog)
            {
                interactiveTasks.Add(driverTask);
            }

            // Faster local/reference checks are not held hostage by a slow online catalog or package source.
            DateTime waitUntil = DateTime.UtcNow.AddSeconds(30);
            // Polls every 120 ms until all waited-on tasks finish or 30 seconds pass; tasks still
            // running afterwards are not cancelled and continue in the background.
            while (DateTime.UtcNow < waitUntil)
            {
                cancellationToken.ThrowIfCancellationRequested();

                bool complete = true;
                foreach (Task task in interactiveTasks)
                {
                    if (!task.IsCompleted)
                    {
                        complete = false;
                        break;
                    }
                }
                if (complete)
                {
                    break;
                }
                Thread.Sleep(120);
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Stored counts fill in for checks that did not finish; with no earlier scan, a fresh
            // result object supplies the defaults.
            BackgroundCareResult previous = LoadLastResult() ?? new BackgroundCareResult();
            long junk = previous.RecommendedJunkBytes;
            int junkCount = previous.RecommendedJunkFiles;
            // Only selected items count; for example, selected items of 300 MB and 250 MB plus an
            // unselected one of 100 MB give 550 MB across 2 files.
            if (junkTask.Status == TaskStatus.RanToCompletion)
            {
                junk = 0; junkCount = 0;
                foreach (JunkFileItem item in junkTask.Result.Items)
                {
                    if (item.Selected) { junk += item.Size; junkCount++; }
                }
            }
            // A null result means the wrapper caught an exception, so it counts as not completed;
            // driverCompleted only checks IsCompleted, so a failed catalog check still counts as
            // finished when the task is released.
            bool softwareCompleted = softwareTask.Status == TaskStatus.RanToCompletion && softwareTask.Result != null;
            bool driverCompleted = driverTask.IsCompleted;
            bool driverSucceeded = driverTask.Status == TaskStatus.RanToCompletion && driverTask.Result != null;
            bool problemCompleted = problemTask.Status == TaskStatus.RanToCompletion && problemTask.Result != null;
            bool reliableJunkResult = junkTask.Status == TaskStatus.RanToCompletion;

            // Item lists are null for checks that did not finish, even though their counts carry
            // over from the previous result; SomeChecksDeferred is true if any of the four checks
            // is missing.
            BackgroundCareResult result = new BackgroundCareResult
            {
                RecommendedJunkBytes = junk,
                RecommendedJunkFiles = junkCount,
                SoftwareUpdates = softwareCompleted ? softwareTask.Result.Count : previous.SoftwareUpdates,
                DriverUpdates = driverSucceeded ? driverTask.Result.Count : previous.DriverUpdates,
                DeviceProblems = problemCompleted ? problemTask.Result.Count : previous.DeviceProblems,
                BoostSuggested = BoostService.NeedsOptimizationSuggestion(),
                SomeChecksDeferred = !reliableJunkResult || !softwareCompleted || !driverSucceeded || !problemCompleted,
                CompletedUtc = DateTime.UtcNow,
                JunkScan = reliableJunkResult ? junkTask.Result : null,
                SoftwareUpdateItems = softwareCompleted ? softwareTask.Result : null,
                DriverUpdateItems = driverSucceeded ? driverTask.Result : null,
                DeviceProblemItems = problemCompleted ? problemTask.Result : null
            };

            // This is the last cancellation point, so a cancelled scan writes nothing and skips
            // ReleaseDriverCheck; a finished catalog task then stays shared, and the next Scan
            // reuses its result straight away.
            cancellationToken.ThrowIfCancellationRequested();
            // Only counts, flags, the summary and the time are persisted; item lists and the junk
            // scan are not, so LoadLastResult returns counts without items.
            WriteLong("LastJunkBytes", result.RecommendedJunkBytes);
            WriteDword("LastJunkFiles", result.RecommendedJunkFiles);
            WriteDword("LastSoftwareUpdates", result.SoftwareUpdates);
            WriteDword("LastDriverUpdates", result.DriverUpdates);
            WriteDword("LastDeviceProblems", result.DeviceProblems);
            WriteDword("LastBoostSuggested", result.BoostSuggested ? 1 : 0);
            WriteDword("LastChecksDeferred", result.SomeChecksDeferred ? 1 : 0);
            WriteString("LastScanSummary", result.Summary);
            WriteString("LastScanUtc", result.CompletedUtc.ToString("o"));
            // The task is released only after the results are persisted and only if it finished;
            // an unfinished check stays shared so a later Scan can pick it up.
            ReleaseDriverCheck(driverTask, driverCompleted);
            return result;
        }

        /// <summary>
        /// Returns null when there is no parseable LastScanUtc; any other value that is missing
        /// reads as 0 or false.
        /// </summary>
        public static BackgroundCareResult LoadLastResult()
        {
            DateTime completed;
            if (!TryReadUtc("LastScanUtc", out completed))
            {
                return null;
            }
            return new BackgroundCareResult
            {
                RecommendedJunkBytes = ReadLong("LastJunkBytes", 0L),
                RecommendedJunkFiles = ReadDword("LastJunkFiles", 0),
                SoftwareUpdates = ReadDword("LastSoftwareUpdates", 0),
                DriverUpdates = ReadDword("LastDriverUpdates", 0),
                DeviceProblems = ReadDword("LastDeviceProblems", 0),
                BoostSuggested = ReadDword("LastBoostSuggested", 0) == 1,
                SomeChecksDeferred = ReadDword("LastChecksDeferred", 0) == 1,
                CompletedUtc = completed
            };
        }

        public static string LastScanDisplay
        {
            get
            {
                DateTime when;
                // Converts the stored UTC time to local time and formats it in the current
                // culture's short date and time pattern.
                return TryReadUtc("LastScanUtc", out when) ? "Last checked " + when.ToLocalTime().ToString("g") : "Not scanned yet";
            }
        }

        /// <summary>
        /// Returns false instead of throwing on any mismatch; the three ShouldWaitForDriverCheck
        /// cases check that an unfinished 5-second-old check is waited on, an unfinished
        /// 2-minute-old one is not, and a finished 2-minute-old one is.
        /// </summary>
        public static bool SelfTest()
        {
            BackgroundCareResult empty = new BackgroundCareResult();
            BackgroundCareResult useful = new BackgroundCareResult { RecommendedJunkBytes = JunkSuggestionBytes, SoftwareUpdates = 2, DriverUpdates = 1, BoostSuggested = true };
            DateTime recentStart = DateTime.UtcNow;
            return !empty.HasSuggestions
                && useful.HasSuggestions
                && useful.PrimaryPage == "clean"
                && useful.Summary.Contains("software updates")
                && useful.Summary.Contains("driver item")
                && useful.Summary.Contains("speed boost")
                && ShouldWaitForDriverCheck(false, recentStart.AddSeconds(-5), recentStart)
                && !ShouldWaitForDriverCheck(false, recentStart.AddMinutes(-2), recentStart)
                && ShouldWaitForDriverCheck(true, recentStart.AddMinutes(-2), recentStart);
        }

        /// <summary>
        /// The lock makes concurrent Scans share one catalog task; catalog exceptions become a null
        /// result, and the wait decision uses this caller's current time.
        /// </summary>
        private static Task<List<DriverUpdateInfo>> GetOrStartDriverCheck(out bool waitForCompletion)
        {
            lock (DriverCheckSync)
            {
                if (_activeDriverCheck == null)
                {
                    _activeDriverCheckStartedUtc = DateTime.UtcNow;
                    _activeDriverCheck = Task.Run(delegate
                    {
                        try { return DriverUpdateService.ScanMicrosoftCatalog(); }
                        catch { return null; }
                    });
                }
                waitForCompletion = ShouldWaitForDriverCheck(
                    _activeDriverCheck.IsCompleted,
                    _activeDriverCheckStartedUtc,
                    DateTime.UtcNow);
                return _activeDriverCheck;
            }
        }

        /// <summary>
        /// For example, an unfinished check started 10 s ago gives 10 &lt; 30, so Scan waits; one
        /// started 45 s ago does not, unless it has completed; a MinValue start always allows
        /// waiting.
        /// </summary>
        private static bool ShouldWaitForDriverCheck(bool completed, DateTime startedUtc, DateTime nowUtc)
        {
            return completed
                || startedUtc == DateTime.MinValue
                || nowUtc - startedUtc < DriverCheckInteractiveBudget;
        }

        private static void ReleaseDriverCheck(Task<List<DriverUpdateInfo>> driverTask, bool finished)
        {
            if (!finished)
            {
                return;
            }
            lock (DriverCheckSync)
            {
                // Stops a caller holding an older task from clearing a newer check that another
                // Scan has since started.
                if (!object.ReferenceEquals(_activeDriverCheck, driverTask))
                {
                    return;
                }
                _activeDriverCheck = null;
                _activeDriverCheckStartedUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// CreateSubKey creates the Run key if it is missing; the executable path is quoted so
        /// paths with spaces survive, and deleting a value that is missing is ignored.
        /// </summary>
        private static void WriteStartupRegistration(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunPath))
            {
                if (!enabled)
                {
                    key.DeleteValue(RunValueName, false);
                    return;
                }
                string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                key.SetValue(RunValueName, "\"" + exe + "\" --background", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// A missing key or value, a value that cannot be converted, or an access error all return
        /// the fallback.
        /// </summary>
        private static int ReadDword(string name, int fallback)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    return key == null ? fallback : Convert.ToInt32(key.GetValue(name, fallback));
            }
            catch
            {
                return fallback;
            }
        }

        private static long ReadLong(string name, long fallback)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    return key == null ? fallback : Convert.ToInt64(key.GetValue(name, fallback));
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// RoundtripKind keeps the UTC kind of strings written with the "o" format; a missing key
        /// or value gives null text, so the parse fails and the method returns false.
        /// </summary>
        private static bool TryReadUtc(string name, out DateTime value)
        {
            value = DateTime.MinValue;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string text = key == null ? null : Convert.ToString(key.GetValue(name));
                    return DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out value);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the readers, the writers create the key when it is missing and let registry
        /// exceptions propagate.
        /// </summary>
        private static void WriteDword(string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue(name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Stored as a QWord so junk totals above the 32-bit range are kept whole.
        /// </summary>
        private static void WriteLong(string name, long value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue(name, value, RegistryValueKind.QWord);
        }

        private static void WriteString(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue(name, value, RegistryValueKind.String);
        }

        private static void DeleteValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.DeleteValue(name, false);
        }
    }
}
