/*
 * Finds and removes superseded Windows component-store packages and allowlisted archived
 * diagnostic files. Analyze runs DISM's component-store analysis plus a read-only log scan.
 * ExecuteCleanup runs DISM component cleanup, deletes the allowlisted logs, then calls Analyze
 * again to verify what remains. RunElevated and AnalyzeElevated relaunch this executable elevated
 * with a flag and a temporary result path. They then parse the file left there with ReadResult,
 * whose positional line layout WriteResult produces. SelfTest exercises the parsers, the outcome
 * rules and that file format.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RaldaLia.PCBoosterPro {
  internal static class WindowsDeepCleanupService {
    /// <summary>
    /// Blocks until the elevated child exits. When not null, report receives progress text before
    /// launch and again while waiting.
    /// </summary>
    public static DeepCleanupResult RunElevated(Action<string> report) {
      return RunElevatedWorker(report, false);
    }

    public static DeepCleanupResult AnalyzeElevated(Action<string> report) {
      return RunElevatedWorker(report, true);
    }

    /// <summary>
    /// The temp name gets a fresh GUID so each run uses its own result file. A missing file after
    /// the child exits is read as a cancelled prompt rather than a failure. The finally block
    /// removes the file in every outcome, including when ReadResult throws.
    /// </summary>
    private static DeepCleanupResult RunElevatedWorker(Action<string> report, bool analyzeOnly) {
      string outputPath = Path.Combine(Path.GetTempPath(), "raldalia-deep-cleanup-" + Guid.NewGuid().ToString("N") + ".result");
      try {
        if (report != null) report(analyzeOnly ? "Requesting permission to inspect protected Windows component residue…" : "Requesting permission for protected Windows component cleanup…");
        // Shell execution with the runas verb is what raises the elevation prompt. The output path
        // is quoted so a temp folder containing spaces reaches the child as one argument.
        using (Process elevated = Process.Start(new ProcessStartInfo {
          FileName = System.Reflection.Assembly.GetExecutingAssembly().Location,
          Arguments = (analyzeOnly ? "--deep-analyze " : "--deep-cleanup ") + "\"" + outputPath + "\"",
          UseShellExecute = true,
          Verb = "runas",
          WindowStyle = ProcessWindowStyle.Hidden
        })) {
          if (report != null) report(analyzeOnly ? "Analyzing compressed Windows Update component residue…" : "Cleaning reviewed Windows component residue…");
          elevated.WaitForExit();
        }
        if (!File.Exists(outputPath)) return new DeepCleanupResult { Cancelled = true, Message = (analyzeOnly ? "Deep scan" : "Deep cleanup") + " was cancelled at the Windows permission prompt." };
        return ReadResult(outputPath);
      } catch (Win32Exception ex) {
        // Native error 1223 is the only start failure treated as a cancellation; any other code is
        // reported with the exception text and Cancelled left false.
        return new DeepCleanupResult { Cancelled = ex.NativeErrorCode == 1223, Message = ex.NativeErrorCode == 1223 ? (analyzeOnly ? "Deep scan" : "Deep cleanup") + " was cancelled at the Windows permission prompt." : "Windows could not start " + (analyzeOnly ? "deep scan. " : "deep cleanup. ") + ex.Message };
      } catch (Exception ex) {
        return new DeepCleanupResult { Message = (analyzeOnly ? "Deep scan" : "Deep cleanup") + " could not start. " + ex.Message };
      } finally {
        try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
      }
    }

    /// <summary>
    /// Success can only become true through ParseAnalysisOutput; every early return and the catch
    /// leave it false, which BuildVerifiedCleanupResult relies on to tell a finished verification
    /// from a failed one.
    /// </summary>
    public static DeepCleanupResult Analyze() {
      try {
        string dism = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe");
        if (!File.Exists(dism)) return new DeepCleanupResult { Message = "Windows servicing (DISM) is unavailable on this PC." };
        // /English keeps DISM's labels in English so the fixed-label regexes in
        // ParseAnalysisOutput and ParseDismSize can match.
        ProcessResult analysis = RunDism(dism, "/English /Online /Cleanup-Image /AnalyzeComponentStore");
        if (analysis.ExitCode != 0) return new DeepCleanupResult { Message = "Windows component analysis failed (DISM " + analysis.ExitCode + "). " + LastUsefulLine(analysis.Output) };
        DeepCleanupResult result = ParseAnalysisOutput(analysis.Output);
        // Read-only pass (delete false), so analysis counts log residue without removing it.
        OldLogScan logResidue = ScanOldWindowsLogs(false);
        result.OldLogFiles = logResidue.Files;
        result.OldLogBytes = logResidue.Bytes;
        // Surface either class of residue, while keeping DISM as the authority for component-store eligibility.
        result.CleanupNeeded = result.CleanupNeeded || logResidue.Files > 0;
        // The estimate now mixes DISM component bytes with log bytes; BuildAnalysisMessage
        // compares it with OldLogBytes to tell whether any component bytes are included.
        result.EstimatedCandidateBytes = SaturatingAdd(result.EstimatedCandidateBytes, logResidue.Bytes);
        result.Message = BuildAnalysisMessage(result);
        return result;
      } catch (Exception ex) {
        return new DeepCleanupResult { Message = "Windows component cleanup could not complete. " + ex.Message };
      }
    }

    public static DeepCleanupResult ExecuteCleanup() {
      try {
        string dism = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe");
        if (!File.Exists(dism)) return new DeepCleanupResult { Message = "Windows servicing (DISM) is unavailable on this PC." };
        ProcessResult cleanup = RunDism(dism, "/English /Online /Cleanup-Image /StartComponentCleanup /NoRestart");
        // Exit code 3010 is accepted as success here; BuildVerifiedCleanupResult turns it into
        // RebootRequired.
        bool ok = cleanup.ExitCode == 0 || cleanup.ExitCode == 3010;
        // Log deletion runs even when DISM failed. It also runs before verification, so the
        // Analyze scan that follows counts only the logs that survived.
        OldLogScan removedLogs = ScanOldWindowsLogs(true);
        // Verification is skipped after a failed DISM run; BuildVerifiedCleanupResult handles the
        // null.
        DeepCleanupResult verification = ok ? Analyze() : null;
        return BuildVerifiedCleanupResult(cleanup, removedLogs, verification);
      } catch (Exception ex) {
        return new DeepCleanupResult { Message = "Windows component cleanup could not complete. " + ex.Message };
      }
    }

    /// <summary>
    /// Produces one of three shapes. A failed DISM run gives Success false and CleanupNeeded true,
    /// with exit code -1 when cleanup is null. A finished run without a successful verification
    /// keeps CleanupNeeded true. A verified run takes its counts from the verification, not from
    /// what was removed.
    /// </summary>
    private static DeepCleanupResult BuildVerifiedCleanupResult(ProcessResult cleanup, OldLogScan removedLogs, DeepCleanupResult verification) {
      bool ok = cleanup != null && (cleanup.ExitCode == 0 || cleanup.ExitCode == 3010);
      bool reboot = cleanup != null && cleanup.ExitCode == 3010;
      string logCleanup = BuildOldLogCleanupMessage(removedLogs ?? new OldLogScan());
      if (!ok) {
        int exitCode = cleanup == null ? -1 : cleanup.ExitCode;
        return new DeepCleanupResult { Success = false, CleanupNeeded = true, Message = "Windows component cleanup failed (DISM " + exitCode + "). " + LastUsefulLine(cleanup == null ? string.Empty : cleanup.Output) + " " + logCleanup };
      }
      if (verification == null || !verification.Success)
        return new DeepCleanupResult { Success = true, CleanupNeeded = true, RebootRequired = reboot, Message = "Windows completed the cleanup command, but the post-clean verification could not finish. " + logCleanup + (reboot ? " Restart Windows, then run Deep scan again." : " Run Deep scan again before repeating cleanup.") };
      // The reboot branch wins over the verification verdict: exit 3010 with verification
      // CleanupNeeded false still yields the restart message and CleanupNeeded true, as the
      // self-test checks.
      string message = reboot
        ? "Windows completed Deep cleanup and requires a restart before the result can be finalised. " + logCleanup + " Restart Windows, then run Deep scan again."
        : verification.CleanupNeeded
          ? "Deep cleanup ran successfully, but post-clean verification still found protected or pending residue. " + logCleanup + " " + verification.Message + " The remaining row is retained instead of reporting it as removed."
          : "Deep cleanup completed and post-clean verification found no remaining superseded packages or archived logs. " + logCleanup;
      return new DeepCleanupResult { Success = true, CleanupNeeded = verification.CleanupNeeded || reboot, RebootRequired = reboot, ReclaimablePackages = verification.ReclaimablePackages, EstimatedCandidateBytes = verification.EstimatedCandidateBytes, OldLogFiles = verification.OldLogFiles, OldLogBytes = verification.OldLogBytes, Message = message };
    }

    /// <summary>
    /// The line order is the format ReadResult parses by position: four flags, package count,
    /// Base64 message, then candidate bytes, log files and log bytes. Encoding the message as
    /// Base64 keeps line breaks inside it from shifting the later fields.
    /// </summary>
    public static void WriteResult(string path, DeepCleanupResult result) {
      File.WriteAllLines(path, new string[] {
        result.Success ? "1" : "0",
        result.Cancelled ? "1" : "0",
        result.CleanupNeeded ? "1" : "0",
        result.RebootRequired ? "1" : "0",
        result.ReclaimablePackages.ToString(),
        Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Message ?? string.Empty)),
        result.EstimatedCandidateBytes.ToString(CultureInfo.InvariantCulture),
        result.OldLogFiles.ToString(CultureInfo.InvariantCulture),
        result.OldLogBytes.ToString(CultureInfo.InvariantCulture)
      });
    }

    /// <summary>
    /// Fewer than six lines is rejected. Six to eight lines are accepted with the missing trailing
    /// numbers left at zero, which is the shorter layout the self-test writes. Unparseable numbers
    /// become zero and negative ones are clamped to zero.
    /// </summary>
    private static DeepCleanupResult ReadResult(string path) {
      string[] lines = File.ReadAllLines(path);
      if (lines.Length < 6) return new DeepCleanupResult { Message = "Windows deep cleanup returned an incomplete result." };
      int packages;
      if (!int.TryParse(lines[4], out packages)) packages = 0;
      string message;
      try { message = Encoding.UTF8.GetString(Convert.FromBase64String(lines[5])); }
      catch { message = "Windows deep cleanup returned an unreadable result."; }
      long candidateBytes = 0;
      if (lines.Length >= 7) long.TryParse(lines[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out candidateBytes);
      int logFiles = 0;
      if (lines.Length >= 8) int.TryParse(lines[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out logFiles);
      long logBytes = 0;
      if (lines.Length >= 9) long.TryParse(lines[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out logBytes);
      // Each flag must equal "1" exactly; any other text reads as false.
      return new DeepCleanupResult { Success = lines[0] == "1", Cancelled = lines[1] == "1", CleanupNeeded = lines[2] == "1", RebootRequired = lines[3] == "1", ReclaimablePackages = packages, EstimatedCandidateBytes = Math.Max(0, candidateBytes), OldLogFiles = Math.Max(0, logFiles), OldLogBytes = Math.Max(0, logBytes), Message = message };
    }

    /// <summary>
    /// Sums the two DISM size rows; e.g. 1.50 GB plus 640 MB is 1,610,612,736 + 671,088,640 =
    /// 2,281,701,376 bytes.
    /// </summary>
    private static long ParseCandidateBytes(string output) {
      return SaturatingAdd(
        ParseDismSize(output, "Backups and Disabled Features"),
        ParseDismSize(output, "Cache and Temporary Data"));
    }

    /// <summary>
    /// Either signal makes cleanup needed, so 12 reclaimable packages with "Recommended : No" still
    /// counts. Zero packages with No yields CleanupNeeded false and a zero estimate, however large
    /// the size rows are. A missing or malformed count stays 0.
    /// </summary>
    private static DeepCleanupResult ParseAnalysisOutput(string output) {
      string safeOutput = output ?? string.Empty;
      int packages = 0;
      Match packageMatch = Regex.Match(safeOutput, @"Number of Reclaimable Packages\s*:\s*([0-9][0-9,]*)", RegexOptions.IgnoreCase);
      if (packageMatch.Success)
        int.TryParse(packageMatch.Groups[1].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out packages);
      bool cleanupRecommended = Regex.IsMatch(safeOutput, @"Component Store Cleanup Recommended\s*:\s*Yes\b", RegexOptions.IgnoreCase);
      bool needed = packages > 0 || cleanupRecommended;
      return new DeepCleanupResult { Success = true, CleanupNeeded = needed, ReclaimablePackages = packages, EstimatedCandidateBytes = needed ? ParseCandidateBytes(safeOutput) : 0 };
    }

    private static string BuildAnalysisMessage(DeepCleanupResult result) {
      if (!result.CleanupNeeded) return "Windows found no superseded component packages or allowlisted archived diagnostics that need deep cleanup.";
      List<string> categories = new List<string>();
      if (result.ReclaimablePackages > 0) categories.Add(result.ReclaimablePackages.ToString("N0") + " superseded compressed Windows component packages");
      else if (result.EstimatedCandidateBytes > result.OldLogBytes) categories.Add("superseded compressed update components");
      if (result.OldLogFiles > 0) categories.Add(result.OldLogFiles.ToString("N0") + " allowlisted archived Windows diagnostic files");
      string size = result.EstimatedCandidateBytes > 0
        ? " Windows detected up to " + JunkCleanerService.FormatBytes(result.EstimatedCandidateBytes) + "; DISM determines the component bytes safe to reclaim."
        : " Windows calculates the final cleanable component size during servicing.";
      return "Ready to review: " + string.Join(" and ", categories.ToArray()) + "." + size;
    }

    /// <summary>
    /// Treats non-positive inputs as zero and clamps at long.MaxValue; e.g. (long.MaxValue - 5) +
    /// 10 returns long.MaxValue, and -3 + 7 returns 7.
    /// </summary>
    private static long SaturatingAdd(long first, long second) {
      if (first <= 0) return Math.Max(0, second);
      if (second <= 0) return first;
      // Compare against the remaining capacity instead of overflowing.
      if (first <= long.MaxValue - second) return first + second;
      return long.MaxValue;
    }

    /// <summary>
    /// Returns 0 for empty output, a missing label, or an unparseable or zero value. Units are
    /// binary, so "2,048 KB" gives 2,048 × 1,024 = 2,097,152 bytes, while "byte" or "bytes" keep
    /// scale 1.
    /// </summary>
    private static long ParseDismSize(string output, string label) {
      if (string.IsNullOrWhiteSpace(output)) return 0;
      Match match = Regex.Match(output, Regex.Escape(label) + @"\s*:\s*([0-9][0-9,]*(?:\.[0-9]+)?)\s*(bytes?|KB|MB|GB|TB)\b", RegexOptions.IgnoreCase);
      if (!match.Success) return 0;
      double value;
      string number = match.Groups[1].Value;
      if (!double.TryParse(number, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) || value < 0) return 0;
      string unit = match.Groups[2].Value.ToUpperInvariant();
      double scale = 1;
      if (unit == "KB") scale = 1024;
      else if (unit == "MB") scale = 1024.0 * 1024.0;
      else if (unit == "GB") scale = 1024.0 * 1024.0 * 1024.0;
      else if (unit == "TB") scale = 1024.0 * 1024.0 * 1024.0 * 1024.0;
      double bytes = value * scale;
      if (double.IsNaN(bytes) || bytes <= 0) return 0;
      // Values at or above 2^63 cannot convert to Int64, so they saturate at long.MaxValue
      // instead.
      if (double.IsInfinity(bytes) || bytes >= 9.2233720368547758E18) return long.MaxValue;
      // Fractional bytes round half away from zero; e.g. 1.0005 KB is about 1,024.512 bytes and
      // becomes 1,025.
      return Convert.ToInt64(Math.Round(bytes, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Counts every file matching the fixed allowlist and, when delete is true, also removes it.
    /// </summary>
    private static OldLogScan ScanOldWindowsLogs(bool delete) {
      OldLogScan result = new OldLogScan();
      string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
      string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      // These patterns are deliberately archive-only. They never glob live ETL traces, active event
      // channels or memory.dmp.
      List<OldLogLocation> locations = new List<OldLogLocation> {
        new OldLogLocation(Path.Combine(system, "winevt", "Logs"), "Archive-*.evtx", false),
        new OldLogLocation(Path.Combine(windows, "Logs", "CBS"), "CbsPersist_*.cab", false),
        new OldLogLocation(Path.Combine(windows, "Logs", "CBS"), "CbsPersist_*.log", false),
        new OldLogLocation(Path.Combine(windows, "Logs", "DISM"), "dism*.bak", false),
        new OldLogLocation(Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"), "*", true),
        new OldLogLocation(Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue"), "*", true),
        new OldLogLocation(Path.Combine(windows, "Minidump"), "*.dmp", false),
        new OldLogLocation(Path.Combine(windows, "LiveKernelReports"), "*.dmp", true)
      };
      // One case-insensitive set is shared by all locations, so a path matched by more than one
      // location is counted and deleted once.
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (OldLogLocation location in locations) ScanOldLogLocation(location, delete, result, seen);
      return result;
    }

    /// <summary>
    /// Walks with an explicit stack rather than recursion, and only Recursive locations push
    /// subdirectories. Errors counts both unreadable directories and files that could not be
    /// inspected or deleted. A failure in one directory does not stop the rest.
    /// </summary>
    private static void ScanOldLogLocation(OldLogLocation location, bool delete, OldLogScan result, HashSet<string> seen) {
      if (string.IsNullOrWhiteSpace(location.Path) || !Directory.Exists(location.Path)) return;
      Stack<string> pending = new Stack<string>();
      pending.Push(location.Path);
      // The limit is checked before each directory is popped. Every file in the directory being
      // processed is still handled, so the final count can pass the limit.
      const int MaxFilesPerLocation = 100000;
      int entries = 0;
      while (pending.Count > 0 && entries < MaxFilesPerLocation) {
        string current = pending.Pop();
        try {
          DirectoryInfo currentInfo = new DirectoryInfo(current);
          // Never traverse reparse points (junctions/symlinks).
          if ((currentInfo.Attributes & FileAttributes.ReparsePoint) != 0) continue;
          string[] files = Directory.GetFiles(current, location.Pattern, SearchOption.TopDirectoryOnly);
          foreach (string path in files) {
            entries++;
            // Duplicates still count toward the entry limit but are not counted or deleted again.
            if (!seen.Add(path)) continue;
            try {
              FileInfo file = new FileInfo(path);
              if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
              long size = Math.Max(0, file.Length);
              // Deletion comes before the counters, so a file whose delete throws is recorded as
              // an error, not as removed.
              if (delete) file.Delete();
              result.Files++;
              result.Bytes = SaturatingAdd(result.Bytes, size);
            } catch { result.Errors++; }
          }
          if (!location.Recursive) continue;
          string[] directories = Directory.GetDirectories(current);
          foreach (string directory in directories) pending.Push(directory);
        } catch { result.Errors++; }
      }
    }

    /// <summary>
    /// Words the totals as removals, matching the delete pass that ExecuteCleanup hands to
    /// BuildVerifiedCleanupResult.
    /// </summary>
    private static string BuildOldLogCleanupMessage(OldLogScan result) {
      string message = result.Files > 0
        ? result.Files.ToString("N0") + " allowlisted archived Windows diagnostic files were removed (" + JunkCleanerService.FormatBytes(result.Bytes) + ")."
        : "No allowlisted archived Windows diagnostic files needed removal.";
      if (result.Errors > 0) message += " " + result.Errors.ToString("N0") + " locked or protected entries were skipped.";
      return message;
    }

    /// <summary>
    /// Returns false at the first mismatch. It checks size parsing and the package-count fallback,
    /// the no-op case, and the clean, partial and reboot outcomes. It also checks that ReadResult
    /// accepts the six-line layout and round-trips WriteResult's nine-line layout through a temp
    /// file.
    /// </summary>
    public static bool SelfTest() {
      const string realDismOutput = "Backups and Disabled Features : 1.50 GB\r\nCache and Temporary Data : 640 MB\r\n";
      const long expectedCandidateBytes = 1610612736L + (640L * 1024L * 1024L);
      if (ParseCandidateBytes(realDismOutput) != expectedCandidateBytes ||
          ParseDismSize("Cache and Temporary Data : 0 bytes", "Cache and Temporary Data") != 0 ||
          ParseDismSize("Cache and Temporary Data : 2,048 KB", "Cache and Temporary Data") != 2L * 1024L * 1024L) return false;
      if (ParseDismSize("Cache and Temporary Data : unavailable", "Cache and Temporary Data") != 0) return false;

      DeepCleanupResult recommendationFallback = ParseAnalysisOutput("Backups and Disabled Features : 7.25 GB\r\nCache and Temporary Data : 768 MB\r\nNumber of Reclaimable Packages : 12\r\nComponent Store Cleanup Recommended : No\r\n");
      // 7.25 GB is exactly 7,784,628,224 bytes, so the cast loses nothing.
      const long fallbackExpectedBytes = (long)(7.25d * 1024d * 1024d * 1024d) + (768L * 1024L * 1024L);
      if (!recommendationFallback.Success || !recommendationFallback.CleanupNeeded ||
          recommendationFallback.ReclaimablePackages != 12 || recommendationFallback.EstimatedCandidateBytes != fallbackExpectedBytes) return false;

      DeepCleanupResult stableNoOp = ParseAnalysisOutput("Backups and Disabled Features : 9.00 GB\r\nCache and Temporary Data : 512 MB\r\nNumber of Reclaimable Packages : 0\r\nComponent Store Cleanup Recommended : No\r\n");
      if (!stableNoOp.Success || stableNoOp.CleanupNeeded || stableNoOp.EstimatedCandidateBytes != 0) return false;

      DeepCleanupResult cleanOutcome = BuildVerifiedCleanupResult(new ProcessResult { ExitCode = 0, Output = "The operation completed successfully." }, new OldLogScan { Files = 3, Bytes = 4096 }, new DeepCleanupResult { Success = true, CleanupNeeded = false, Message = "Nothing remains." });
      if (!cleanOutcome.Success || cleanOutcome.CleanupNeeded || !cleanOutcome.Message.Contains("post-clean verification found no remaining")) return false;
      DeepCleanupResult partialOutcome = BuildVerifiedCleanupResult(new ProcessResult { ExitCode = 0, Output = "The operation completed successfully." }, new OldLogScan { Errors = 2 }, new DeepCleanupResult { Success = true, CleanupNeeded = true, ReclaimablePackages = 2, EstimatedCandidateBytes = 1024, OldLogFiles = 1, OldLogBytes = 512, Message = "Remaining test residue." });
      if (!partialOutcome.Success || !partialOutcome.CleanupNeeded || partialOutcome.ReclaimablePackages != 2 || partialOutcome.OldLogFiles != 1 || !partialOutcome.Message.Contains("remaining row is retained")) return false;
      DeepCleanupResult rebootOutcome = BuildVerifiedCleanupResult(new ProcessResult { ExitCode = 3010, Output = "Restart required." }, new OldLogScan(), new DeepCleanupResult { Success = true, CleanupNeeded = false, Message = "Nothing remains." });
      if (!rebootOutcome.Success || !rebootOutcome.CleanupNeeded || !rebootOutcome.RebootRequired || !rebootOutcome.Message.Contains("requires a restart")) return false;

      string path = Path.Combine(Path.GetTempPath(), "raldalia-deep-cleanup-" + Guid.NewGuid().ToString("N") + ".result");
      try {
        File.WriteAllLines(path, new string[] { "1", "0", "1", "0", "4", Convert.ToBase64String(Encoding.UTF8.GetBytes("Legacy result")) });
        DeepCleanupResult legacy = ReadResult(path);
        if (!legacy.Success || legacy.EstimatedCandidateBytes != 0 || legacy.Message != "Legacy result") return false;
        WriteResult(path, new DeepCleanupResult { Success = true, CleanupNeeded = true, ReclaimablePackages = 4, EstimatedCandidateBytes = expectedCandidateBytes, OldLogFiles = 6, OldLogBytes = 134217728L, Message = "Current result" });
        DeepCleanupResult current = ReadResult(path);
        return current.Success && current.CleanupNeeded && current.ReclaimablePackages == 4 && current.EstimatedCandidateBytes == expectedCandidateBytes && current.OldLogFiles == 6 && current.OldLogBytes == 134217728L && current.Message == "Current result";
      } finally {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
      }
    }

    /// <summary>
    /// Returns stdout and stderr merged into one text in arrival order, together with DISM's exit
    /// code.
    /// </summary>
    private static ProcessResult RunDism(string executable, string arguments) {
      ProcessStartInfo start = new ProcessStartInfo {
        FileName = executable,
        Arguments = arguments,
        UseShellExecute = false,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8
      };
      StringBuilder output = new StringBuilder();
      // Drain both streams while DISM is running so a blocked stderr write cannot stall the cleanup.
      using (Process process = new Process { StartInfo = start })
      using (ManualResetEvent outputDone = new ManualResetEvent(false))
      using (ManualResetEvent errorDone = new ManualResetEvent(false)) {
        // A null Data marks end of stream. The lock is needed because the two handlers can run on
        // different threads.
        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args) {
          if (args.Data == null) outputDone.Set();
          else lock (output) output.AppendLine(args.Data);
        };
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args) {
          if (args.Data == null) errorDone.Set();
          else lock (output) output.AppendLine(args.Data);
        };
        if (!process.Start()) return new ProcessResult { ExitCode = -1, Output = "Windows servicing could not start." };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();
        // The bounded wait prevents a broken handle from blocking forever after DISM has exited.
        outputDone.WaitOne(3000);
        errorDone.WaitOne(3000);
        string text;
        lock (output) text = output.ToString();
        return new ProcessResult { ExitCode = process.ExitCode, Output = text };
      }
    }

    /// <summary>
    /// Scans from the end for the last trimmed line longer than four characters that does not start
    /// with "[". It falls back to fixed text when the output is blank or no line qualifies.
    /// </summary>
    private static string LastUsefulLine(string output) {
      if (string.IsNullOrWhiteSpace(output)) return "No additional Windows servicing detail was returned.";
      string[] lines = output.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
      for (int index = lines.Length - 1; index >= 0; index--) {
        string line = lines[index].Trim();
        if (line.Length > 4 && !line.StartsWith("[")) return line;
      }
      return "Review Windows servicing logs for more detail.";
    }

    /// <summary>
    /// Exit code and the combined stdout/stderr text of one DISM run.
    /// </summary>
    private sealed class ProcessResult {
      public int ExitCode { get; set; }
      public string Output { get; set; }
    }

    /// <summary>
    /// Running totals for one log pass; Bytes grows through SaturatingAdd.
    /// </summary>
    private sealed class OldLogScan {
      public int Files { get; set; }
      public long Bytes { get; set; }
      public int Errors { get; set; }
    }

    /// <summary>
    /// One allowlisted folder, its file pattern, and whether its subfolders are walked.
    /// </summary>
    private sealed class OldLogLocation {
      public string Path { get; private set; }
      public string Pattern { get; private set; }
      public bool Recursive { get; private set; }
      public OldLogLocation(string path, string pattern, bool recursive) { Path = path; Pattern = pattern; Recursive = recursive; }
    }
  }
}
