using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The service step of Ultra Boost: stops and disables a conservative allowlist of optional
    /// Windows services through sc.exe, after saving each one's original start type and running
    /// state under the product's HKCU key. The elevated entry points relaunch this executable with
    /// "--ultra-apply" or "--ultra-restore" and read its result back from a temporary file.
    /// </summary>
    internal static class UltraBoostService
    {
        private const string BackupKey = "Software\\raldaLia Clouds\\PC Booster Pro\\UltraServicesBackup";
        /// <summary>
        /// Telemetry, maps, fax, retail demo, remote registry, legacy media sharing, phone, wallet,
        /// geolocation and Xbox. Search, Windows Update, networking, audio, printing and security
        /// services are never in this list.
        /// </summary>
        private static readonly string[] OptionalServices = new string[] {
            "DiagTrack", "dmwappushservice", "MapsBroker", "Fax", "RetailDemo", "RemoteRegistry", "WMPNetworkSvc",
            "PhoneSvc", "WalletService", "lfsvc", "XblAuthManager", "XblGameSave", "XboxNetApiSvc", "XboxGipSvc"
        };
        private static readonly string[] StartTypes = new string[] { "boot", "system", "auto", "demand", "disabled" };

        /// <summary>
        /// True while saved originals are waiting to be put back.
        /// </summary>
        public static bool ChangesActive
        {
            get
            {
                try
                {
                    using (RegistryKey backup = Registry.CurrentUser.OpenSubKey(BackupKey))
                    {
                        return backup != null && backup.ValueCount > 0;
                    }
                }
                catch { return false; }
            }
        }

        public static UltraBoostResult ApplyElevated()
        {
            return RunElevatedWorker(true);
        }

        public static UltraBoostResult RestoreElevated()
        {
            return RunElevatedWorker(false);
        }

        /// <summary>
        /// Same relaunch as WindowsDeepCleanupService: "runas" needs UseShellExecute, so the
        /// temporary file is the only way back. No result file means the prompt was declined.
        /// </summary>
        private static UltraBoostResult RunElevatedWorker(bool apply)
        {
            string outputPath = Path.Combine(Path.GetTempPath(), "raldalia-ultra-boost-" + Guid.NewGuid().ToString("N") + ".result");
            string cancelled = "Ultra Boost service settings were not " + (apply ? "changed" : "restored") + ": the Windows permission prompt was cancelled.";
            try
            {
                using (Process elevated = Process.Start(new ProcessStartInfo
                {
                    FileName = System.Reflection.Assembly.GetExecutingAssembly().Location,
                    Arguments = (apply ? "--ultra-apply " : "--ultra-restore ") + "\"" + outputPath + "\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    elevated.WaitForExit();
                }
                if (!File.Exists(outputPath)) return new UltraBoostResult { Message = cancelled };
                return ReadResult(outputPath);
            }
            catch (Win32Exception ex)
            {
                // 1223 is ERROR_CANCELLED, raised when the user declines the UAC prompt.
                return new UltraBoostResult { Message = ex.NativeErrorCode == 1223 ? cancelled : "Windows could not start the Ultra Boost service step. " + ex.Message };
            }
            catch (Exception ex)
            {
                return new UltraBoostResult { Message = "The Ultra Boost service step could not start. " + ex.Message };
            }
            finally
            {
                try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
            }
        }

        /// <summary>
        /// Worker side of ApplyElevated. A service that is not installed, or already disabled and
        /// stopped, is left out. The first saved original is kept, so a second Apply cannot save
        /// the disabled state over it.
        /// </summary>
        public static UltraBoostResult Apply()
        {
            try
            {
                string sc = ServiceControlPath();
                if (!File.Exists(sc)) return new UltraBoostResult { Message = "Windows service control (sc.exe) is unavailable on this PC." };
                List<string> changed = new List<string>();
                List<string> skipped = new List<string>();
                using (RegistryKey backup = Registry.CurrentUser.CreateSubKey(BackupKey))
                {
                    foreach (string service in OptionalServices)
                    {
                        ProcessResult config = RunSc(sc, "qc " + service);
                        if (config.ExitCode != 0) continue;
                        string startType = ParseStartType(config.Output);
                        bool running = IsRunning(sc, service);
                        if (startType == "disabled" && !running) continue;
                        if (startType == null) { skipped.Add(service); continue; }
                        if (backup.GetValue(service) == null) backup.SetValue(service, startType + (running ? " running" : " stopped"), RegistryValueKind.String);
                        if (RunSc(sc, "config " + service + " start= disabled").ExitCode == 0 && (!running || RunSc(sc, "stop " + service).ExitCode == 0)) changed.Add(service);
                        else skipped.Add(service);
                    }
                }
                string skippedNote = skipped.Count == 0 ? string.Empty : " Windows protected " + skipped.Count.ToString() + " service" + (skipped.Count == 1 ? "" : "s") + ", left as they were: " + string.Join(", ", skipped.ToArray()) + ".";
                return new UltraBoostResult
                {
                    Success = changed.Count > 0 || skipped.Count == 0,
                    Message = (changed.Count == 0 ? "No optional service needed a change." : changed.Count.ToString() + " optional service" + (changed.Count == 1 ? " was" : "s were") + " stopped and disabled (" + string.Join(", ", changed.ToArray()) + "); their original start types are saved for Restore.") + skippedNote
                };
            }
            catch (UnauthorizedAccessException ex) { return new UltraBoostResult { Message = ex.Message }; }
            catch (SecurityException ex) { return new UltraBoostResult { Message = ex.Message }; }
        }

        /// <summary>
        /// Worker side of RestoreElevated: puts back each saved start type and starts the services
        /// that were running. Entries that fail stay saved, so ChangesActive stays true for another
        /// try.
        /// </summary>
        public static UltraBoostResult Restore()
        {
            try
            {
                string sc = ServiceControlPath();
                if (!File.Exists(sc)) return new UltraBoostResult { Message = "Windows service control (sc.exe) is unavailable on this PC." };
                int restored = 0;
                List<string> skipped = new List<string>();
                using (RegistryKey backup = Registry.CurrentUser.OpenSubKey(BackupKey, true))
                {
                    if (backup == null) return new UltraBoostResult { Message = "No saved optional-service settings were found." };
                    foreach (string service in backup.GetValueNames())
                    {
                        string[] saved = Convert.ToString(backup.GetValue(service)).Split(' ');
                        bool ok = RunSc(sc, "config " + service + " start= " + saved[0]).ExitCode == 0;
                        if (ok && saved.Length > 1 && saved[1] == "running" && !IsRunning(sc, service)) ok = RunSc(sc, "start " + service).ExitCode == 0;
                        if (ok) { backup.DeleteValue(service, false); restored++; }
                        else skipped.Add(service);
                    }
                }
                if (skipped.Count > 0)
                    return new UltraBoostResult { Message = restored.ToString() + " optional services were restored, but Windows protected " + skipped.Count.ToString() + ": " + string.Join(", ", skipped.ToArray()) + ". Their saved settings are kept." };
                Registry.CurrentUser.DeleteSubKey(BackupKey, false);
                return new UltraBoostResult { Success = true, Message = restored.ToString() + " optional service" + (restored == 1 ? " has its" : "s have their") + " original start type again; the ones that were running were started." };
            }
            catch (UnauthorizedAccessException ex) { return new UltraBoostResult { Message = ex.Message }; }
            catch (SecurityException ex) { return new UltraBoostResult { Message = ex.Message }; }
        }

        /// <summary>
        /// Two lines: 1/0 for Success, then the message in Base64 so line breaks cannot shift it.
        /// </summary>
        public static void WriteResult(string path, UltraBoostResult result)
        {
            File.WriteAllLines(path, new string[] { result.Success ? "1" : "0", Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Message ?? string.Empty)) });
        }

        private static UltraBoostResult ReadResult(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2) return new UltraBoostResult { Message = "The Ultra Boost service step returned an incomplete result." };
            return new UltraBoostResult { Success = lines[0] == "1", Message = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1])) };
        }

        /// <summary>
        /// Under Mono the system folder is empty, so this is sc.exe in the working directory, as
        /// for dism.exe.
        /// </summary>
        private static string ServiceControlPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe");
        }

        /// <summary>
        /// Reads "START_TYPE : 2   AUTO_START  (DELAYED)" from sc qc as the word sc config takes.
        /// </summary>
        private static string ParseStartType(string output)
        {
            Match match = Regex.Match(output, @"START_TYPE\s*:\s*([0-4])\b");
            if (!match.Success) return null;
            if (match.Groups[1].Value == "2" && output.IndexOf("(DELAYED)", StringComparison.Ordinal) >= 0) return "delayed-auto";
            return StartTypes[match.Groups[1].Value[0] - '0'];
        }

        private static bool IsRunning(string sc, string service)
        {
            return Regex.IsMatch(RunSc(sc, "query " + service).Output, @"STATE\s*:\s*4\b");
        }

        private static ProcessResult RunSc(string sc, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo
            {
                FileName = sc,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new ProcessResult { ExitCode = process.ExitCode, Output = output };
            }
        }

        private sealed class ProcessResult
        {
            public int ExitCode { get; set; }
            public string Output { get; set; }
        }
    }
}
