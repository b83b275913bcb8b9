/*
 * Reverses a saved set of per-user Start menu and taskbar registry changes and maps disk usage,
 * and defines the result and record types these and other services return. The rollback reads each
 * setting's saved value or "was missing" marker from a backup key under the current user's hive,
 * writes it back, and removes the backup only when nothing was skipped. The storage scan walks a
 * folder tree without recursion, tallies each folder's own files, then rolls the totals up from
 * the deepest folders to the root. Both services expose a SelfTest that checks their fixed data or
 * runs a small scan on a temporary tree.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Counts from one rollback attempt; Restored and Skipped include the startup setting as well
    /// as the registry values.
    /// </summary>
    internal sealed class SimpleStartRollbackResult
    {
        /// <summary>
        /// True once the backup key could be opened, even if no value in it was restored.
        /// </summary>
        public bool Found { get; set; }
        /// <summary>
        /// Set only when the backup key was found and no step was skipped; stays false when no
        /// backup exists.
        /// </summary>
        public bool Complete { get; set; }
        public int Restored { get; set; }
        public int Skipped { get; set; }
    }

    internal static class SimpleStartRollbackService
    {
        /// <summary>
        /// One registry value to restore, as a subkey path under the current user's hive plus a
        /// value name.
        /// </summary>
        private sealed class SavedSetting
        {
            public string Path { get; private set; }
            public string Name { get; private set; }

            public SavedSetting(string path, string name)
            {
                Path = path;
                Name = name;
            }
        }

        /// <summary>
        /// Appended to the application's settings key path to form the backup key.
        /// </summary>
        private const string BackupRoot = "\\SimpleStartBackup";
        /// <summary>
        /// The fixed list of values the rollback knows about; SelfTest expects exactly these 11
        /// entries, each path and name pair distinct.
        /// </summary>
        private static readonly SavedSetting[] Settings =
        {
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_Layout"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowAllPinsList"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_IrisRecommendations"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_AccountNotifications"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "SystemPaneSuggestionsEnabled"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings", "IsDynamicSearchBoxEnabled"),
            new SavedSetting("Software\\Policies\\Microsoft\\Windows\\Explorer", "DisableSearchBoxSuggestions"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Search", "SearchboxTaskbarMode"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarDa"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Feeds", "ShellFeedsTaskbarViewMode"),
            new SavedSetting("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ShowTaskViewButton")
        };

        /// <summary>
        /// Restores every listed value that has a backup entry, then the startup choice if one was
        /// captured. Failures from access, security or I/O count as Skipped and the loop moves on
        /// to the next value; other exception types are not caught here. When Skipped stays zero,
        /// the applied markers and the whole backup tree are deleted, so a second call finds no
        /// backup and returns with Found false.
        /// </summary>
        public static SimpleStartRollbackResult RestoreIfPresent()
        {
            SimpleStartRollbackResult result = new SimpleStartRollbackResult();

            try
            {
                using (RegistryKey backup = Registry.CurrentUser.OpenSubKey("Software\\raldaLia Clouds\\PC Booster Pro" + BackupRoot))
                {
                    if (backup == null)
                        return result;

                    result.Found = true;

                    foreach (SavedSetting setting in Settings)
                    {
                        // Values with neither a stored copy nor a missing marker were never backed
                        // up and are left untouched, counting as neither restored nor skipped.
                        if (!HasBackupValue(backup, setting.Path, setting.Name))
                            continue;

                        try
                        {
                            RestoreValue(backup, setting.Path, setting.Name);
                            result.Restored++;
                        }
                        catch (UnauthorizedAccessException) { result.Skipped++; }
                        catch (System.Security.SecurityException) { result.Skipped++; }
                        catch (System.IO.IOException) { result.Skipped++; }
                    }

                    // StartupCaptured defaults to 0, so the startup setting is only changed when
                    // the backup recorded it; a missing StartupWasEnabled restores it as enabled.
                    if (Convert.ToInt32(backup.GetValue("StartupCaptured", 0)) == 1)
                    {
                        try
                        {
                            BackgroundCareService.SetStartupEnabled(
                                Convert.ToInt32(backup.GetValue("StartupWasEnabled", 1)) == 1);
                            result.Restored++;
                        }
                        catch (UnauthorizedAccessException) { result.Skipped++; }
                        catch (System.Security.SecurityException) { result.Skipped++; }
                        catch (System.IO.IOException) { result.Skipped++; }
                    }
                }

                // Deletion of the backup happens after the using block so the key is no longer
                // held open when its tree is removed.
                result.Complete = result.Skipped == 0;
                if (result.Complete)
                {
                    using (RegistryKey main = Registry.CurrentUser.CreateSubKey("Software\\raldaLia Clouds\\PC Booster Pro"))
                    {
                        main.DeleteValue("SimpleStartActive", false);
                        main.DeleteValue("SimpleStartAppliedUtc", false);
                    }
                    // Passing false means an already removed backup tree does not throw.
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\raldaLia Clouds\\PC Booster Pro" + BackupRoot, false);
                }
            }
            catch (UnauthorizedAccessException) { result.Skipped++; result.Complete = false; }
            catch (System.Security.SecurityException) { result.Skipped++; result.Complete = false; }
            catch (System.IO.IOException) { result.Skipped++; result.Complete = false; }

            return result;
        }

        /// <summary>
        /// A setting counts as backed up when its "__missing" marker equals 1, meaning the value
        /// did not exist before, or when a stored copy exists under the encoded name.
        /// </summary>
        private static bool HasBackupValue(RegistryKey backup, string path, string name)
        {
            string encoded = BackupName(path, name);
            return Convert.ToInt32(backup.GetValue(encoded + "__missing", 0)) == 1 ||
                backup.GetValue(encoded, null, RegistryValueOptions.DoNotExpandEnvironmentNames) != null;
        }

        /// <summary>
        /// CreateSubKey opens the target key for writing, creating it if it has gone. A missing
        /// marker deletes the value, restoring its absence; otherwise the stored copy is written
        /// back with the kind saved beside it, falling back to String when no kind was stored.
        /// </summary>
        private static void RestoreValue(RegistryKey backup, string path, string name)
        {
            string encoded = BackupName(path, name);
            using (RegistryKey target = Registry.CurrentUser.CreateSubKey(path))
            {
                if (Convert.ToInt32(backup.GetValue(encoded + "__missing", 0)) == 1)
                {
                    target.DeleteValue(name, false);
                    return;
                }

                object value = backup.GetValue(encoded, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (value == null)
                    return;
                // The kind is stored as its integer code, so a stored 4 is written back as
                // RegistryValueKind.DWord.
                RegistryValueKind kind = (RegistryValueKind)Convert.ToInt32(backup.GetValue(encoded + "__kind", (int)RegistryValueKind.String));
                target.SetValue(name, value, kind);
            }
        }

        /// <summary>
        /// Joins path and name with a bar and turns each backslash into an underscore, so
        /// "Software\\Microsoft\\Windows\\CurrentVersion\\Feeds" and "ShellFeedsTaskbarViewMode"
        /// become "Software_Microsoft_Windows_CurrentVersion_Feeds|ShellFeedsTaskbarViewMode".
        /// </summary>
        private static string BackupName(string path, string name)
        {
            return (path + "|" + name).Replace("\\", "_");
        }

        /// <summary>
        /// Fails on any blank path or name, on a path and name pair repeated without regard to
        /// case, or when the list does not hold exactly 11 entries.
        /// </summary>
        public static bool SelfTest()
        {
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SavedSetting setting in Settings)
            {
                if (String.IsNullOrWhiteSpace(setting.Path) ||
                    String.IsNullOrWhiteSpace(setting.Name) ||
                    !seen.Add(setting.Path + "|" + setting.Name))
                    return false;
            }
            return Settings.Length == 11;
        }
    }

    /// <summary>
    /// Bytes, Files and Folders hold only a folder's direct contents during the walk and become
    /// totals for its whole subtree after the roll-up in Scan; ParentPath is empty only for the
    /// scan root.
    /// </summary>
    internal sealed class StorageFolderResult
    {
        public string Path { get; set; }
        public long Bytes { get; set; }
        public int Files { get; set; }
        public int Folders { get; set; }
        public string ParentPath { get; set; }
    }

    internal sealed class StorageScanResult
    {
        public string Root { get; set; }
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// True when the entry cap stopped the walk, so the totals cover only part of the tree.
        /// </summary>
        public bool Truncated { get; set; }
        public long Bytes { get; set; }
        public int Files { get; set; }
        public int Folders { get; set; }
        public TimeSpan Duration { get; set; }
        public System.Collections.Generic.List<StorageFolderResult> Results { get; private set; }
        public System.Collections.Generic.List<string> Errors { get; private set; }

        public StorageScanResult()
        {
            Results = new System.Collections.Generic.List<StorageFolderResult>();
            Errors = new System.Collections.Generic.List<string>();
        }
    }

    /// <summary>
    /// Builds per-folder size totals for a local path or UNC share, reporting progress and
    /// honouring cancellation.
    /// </summary>
    internal static class StorageMapService
    {
        /// <summary>
        /// Caps the number of files and folders examined across the whole scan, not per folder.
        /// </summary>
        private const int MaximumEntries = 1000000;

        /// <summary>
        /// A missing root returns with Success false and one error. A bad root string is caught
        /// below, so its message lands in Errors and Root stays null. Folders that fail to list are
        /// logged and skipped while the scan goes on. Cancellation leaves Cancelled set and Results
        /// empty, because Results is filled only after the walk finishes. Duration is set on every
        /// path.
        /// </summary>
        public static StorageScanResult Scan(string root, System.Threading.CancellationToken cancellationToken, Action<string> report)
        {
            StorageScanResult result = new StorageScanResult();
            DateTime started = DateTime.UtcNow;
            try
            {
                string normalized = NormalizeRoot(root);
                result.Root = normalized;
                if (!System.IO.Directory.Exists(normalized))
                {
                    result.Errors.Add("The drive or network share is unavailable: " + normalized);
                    return result;
                }
                var folders = new System.Collections.Generic.Dictionary<string, StorageFolderResult>(StringComparer.OrdinalIgnoreCase);
                // An explicit stack gives a depth-first walk with no recursion, so a deep tree
                // cannot exhaust the call stack.
                var pending = new System.Collections.Generic.Stack<string>();
                folders[normalized] = new StorageFolderResult { Path = normalized, ParentPath = String.Empty };
                pending.Push(normalized);
                int visited = 0;
                while (pending.Count > 0 && visited < MaximumEntries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string current = pending.Pop();
                    StorageFolderResult currentResult = folders[current];
                    try
                    {
                        System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(current);
                        // Reparse points such as junctions are skipped except at the root, so a
                        // linked folder is neither entered nor counted twice.
                        if ((directory.Attributes & System.IO.FileAttributes.ReparsePoint) != 0 &&
                            !String.Equals(current, normalized, StringComparison.OrdinalIgnoreCase))
                            continue;
                        foreach (System.IO.FileSystemInfo item in directory.GetFileSystemInfos())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Files and folders both count toward the cap and the progress
                            // interval.
                            visited++;
                            System.IO.FileInfo file = item as System.IO.FileInfo;
                            if (file != null)
                            {
                                long length = 0;
                                // A file that vanishes or cannot be read between listing and
                                // reading counts as zero bytes instead of failing the whole
                                // folder.
                                try { length = Math.Max(0, file.Length); } catch { }
                                currentResult.Bytes = SaturatingAdd(currentResult.Bytes, length);
                                currentResult.Files++;
                            }
                            else
                            {
                                System.IO.DirectoryInfo child = item as System.IO.DirectoryInfo;
                                // Linked child folders are not added, so they appear in neither
                                // Folders nor Results.
                                if (child == null || (child.Attributes & System.IO.FileAttributes.ReparsePoint) != 0)
                                    continue;
                                // Trimming trailing separators keeps dictionary keys in the same
                                // form as the ParentPath values that refer to them.
                                string childPath = child.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                                if (folders.ContainsKey(childPath))
                                    continue;
                                folders[childPath] = new StorageFolderResult { Path = childPath, ParentPath = current };
                                currentResult.Folders++;
                                pending.Push(childPath);
                            }
                            // Progress goes out once every 5000 entries, at 5000, 10000 and so on.
                            if (report != null && visited % 5000 == 0)
                                report("Scanning " + normalized + " • " + visited.ToString("N0") + " entries reviewed…");
                            // Breaking here also ends the outer loop, whose condition checks the
                            // same cap.
                            if (visited >= MaximumEntries)
                                break;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (UnauthorizedAccessException) { AddError(result, current + ": access denied"); }
                    catch (System.IO.IOException ex) { AddError(result, current + ": " + ex.Message); }
                    catch (Exception ex) { AddError(result, current + ": " + ex.Message); }
                }
                result.Truncated = visited >= MaximumEntries;
                // Deepest folders come first, so each child has already received its own
                // descendants' totals before it adds them to its parent. With root.bin of 11
                // bytes, A\\child.bin of 23 and A\\B\\deep.bin of 37, B adds 37 to A, giving 60,
                // then A adds 60 to the root, giving 71 bytes and 3 files.
                System.Collections.Generic.List<StorageFolderResult> ordered = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.OrderByDescending(folders.Values, item => PathDepth(item.Path)));
                foreach (StorageFolderResult item in ordered)
                {
                    StorageFolderResult parent;
                    // The root has an empty ParentPath, so it adds to nothing and where it falls
                    // in the order does not matter.
                    if (!String.IsNullOrEmpty(item.ParentPath) && folders.TryGetValue(item.ParentPath, out parent))
                    {
                        parent.Bytes = SaturatingAdd(parent.Bytes, item.Bytes);
                        parent.Files += item.Files;
                        parent.Folders += item.Folders;
                    }
                }
                StorageFolderResult rootResult = folders[normalized];
                result.Bytes = rootResult.Bytes;
                result.Files = rootResult.Files;
                // The root is one of the dictionary entries, so it is excluded from the folder
                // count.
                result.Folders = Math.Max(0, folders.Count - 1);
                // Results include the root and list the largest subtrees first.
                result.Results.AddRange(System.Linq.Enumerable.OrderByDescending(folders.Values, item => item.Bytes));
                result.Success = true;
            }
            catch (OperationCanceledException) { result.Cancelled = true; }
            catch (Exception ex) { result.Errors.Add(ex.Message); }
            finally { result.Duration = DateTime.UtcNow - started; }
            return result;
        }

        /// <summary>
        /// Splits on semicolons and line breaks, trims each piece, and keeps the first of any
        /// case-insensitive repeat in its original order, so a list naming the same drive twice
        /// plus one share yields two targets. Null or empty input yields an empty list.
        /// </summary>
        public static System.Collections.Generic.IList<string> ParseTargets(string value)
        {
            var results = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] parts = (value ?? String.Empty).Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string path = part.Trim();
                if (path.Length > 0 && seen.Add(path))
                    results.Add(path);
            }
            return results;
        }

        /// <summary>
        /// Surrounding whitespace is trimmed before quotes, so a pasted quoted path is accepted.
        /// UNC input must name both a server and a share and loses any trailing separators, so
        /// "\\\\server\\share\\" becomes "\\\\server\\share" and "\\\\server" is rejected. Local
        /// input is made absolute and given exactly one trailing separator, so "C:\\Data" and
        /// "C:\\Data\\\\" both become "C:\\Data\\".
        /// </summary>
        private static string NormalizeRoot(string root)
        {
            string value = (root ?? String.Empty).Trim().Trim('"');
            if (value.Length == 0)
                throw new ArgumentException("Enter a local drive or UNC share.");
            if (value.StartsWith("\\\\", StringComparison.Ordinal))
            {
                string clean = value.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                if (clean.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length < 2)
                    throw new ArgumentException("Enter a complete UNC share such as \\\\PC02\\C$.");
                return clean;
            }
            return System.IO.Path.GetFullPath(value).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Depth is the count of both separator kinds; it is used only to order the roll-up, so
        /// only relative depth matters.
        /// </summary>
        private static int PathDepth(string path)
        {
            return (path ?? String.Empty).Count(character => character == '\\' || character == '/');
        }

        /// <summary>
        /// Clamps at long.MaxValue instead of wrapping, so MaxValue minus 5 plus 10 yields
        /// MaxValue. A zero or negative second value returns first floored at zero.
        /// </summary>
        private static long SaturatingAdd(long first, long second)
        {
            if (second <= 0) return Math.Max(0, first);
            return first > long.MaxValue - second ? long.MaxValue : first + second;
        }

        /// <summary>
        /// Keeps at most 200 folder errors so a scan over many unreadable folders stays bounded in
        /// memory.
        /// </summary>
        private static void AddError(StorageScanResult result, string message)
        {
            if (result.Errors.Count < 200)
                result.Errors.Add(message);
        }

        /// <summary>
        /// Builds a unique temporary tree holding 11, 23 and 37 bytes at three depths and checks
        /// the scan reports 3 files and 71 bytes, that folder B holds 37 bytes in 1 file, and that
        /// a target list with a repeated drive parses to two entries. The tree is removed in
        /// finally, and failure to delete it is ignored.
        /// </summary>
        public static bool SelfTest()
        {
            string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "raldalia-storage-selftest-" + Guid.NewGuid().ToString("N"));
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(directory, "A", "B"));
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, "root.bin"), new byte[11]);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, "A", "child.bin"), new byte[23]);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, "A", "B", "deep.bin"), new byte[37]);
                StorageScanResult result = Scan(directory, System.Threading.CancellationToken.None, null);
                if (!result.Success || result.Files != 3 || result.Bytes != 71 || result.Results.Count < 3)
                    return false;
                StorageFolderResult nested = System.Linq.Enumerable.FirstOrDefault(result.Results, item => item.Path.EndsWith(System.IO.Path.Combine("A", "B")));
                var targets = ParseTargets("C:\\; \\\\PC02\\D$;C:\\");
                return nested != null && nested.Bytes == 37 && nested.Files == 1 && targets.Count == 2;
            }
            finally
            {
                try { if (System.IO.Directory.Exists(directory)) System.IO.Directory.Delete(directory, true); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Describes one startup registration, where it was found, and the value that records whether
    /// it is approved to run.
    /// </summary>
    internal sealed class StartupEntryInfo
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string Location { get; set; }
        public string Scope { get; set; }
        public bool Enabled { get; set; }
        public bool AllUsers { get; set; }
        public string ApprovalPath { get; set; }
        public string ApprovalValueName { get; set; }
        /// <summary>
        /// A registration with no command has nothing to enable, so the page leaves it as is.
        /// </summary>
        public bool IsCurrentUnassigned { get { return String.IsNullOrWhiteSpace(Command); } }
    }

    /// <summary>
    /// One entry from the installed programs list, with its uninstall command as a string.
    /// </summary>
    internal sealed class InstalledApp
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string UninstallCommand { get; set; }
        public string InstallDate { get; set; }
    }

    /// <summary>
    /// One available package update; the version and status fields are kept as text.
    /// </summary>
    internal sealed class SoftwareUpdateInfo
    {
        public string Name { get; set; }
        public string PackageId { get; set; }
        public string InstalledVersion { get; set; }
        public string AvailableVersion { get; set; }
        public string Source { get; set; }
        public string Status { get; set; }
        public string MachineWide { get; set; }
    }

    internal sealed class SoftwareInstallResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; }
        public string Output { get; set; }
    }

    /// <summary>
    /// Files sharing one hash and size; Files starts empty and is filled by the caller.
    /// </summary>
    internal sealed class DuplicateGroup
    {
        public string Hash { get; set; }
        public long Size { get; set; }
        public System.Collections.Generic.List<string> Files { get; private set; }
        public DuplicateGroup() { Files = new System.Collections.Generic.List<string>(); }
    }

    /// <summary>
    /// Collects the paths moved to the Recycle Bin, the errors for those that could not be moved,
    /// and the bytes moved.
    /// </summary>
    internal sealed class RecycleResult
    {
        public System.Collections.Generic.List<string> RecycledPaths { get; private set; }
        public System.Collections.Generic.List<string> Errors { get; private set; }
        public long Bytes { get; set; }
        public RecycleResult()
        {
            RecycledPaths = new System.Collections.Generic.List<string>();
            Errors = new System.Collections.Generic.List<string>();
        }
        /// <summary>
        /// Formats counts with thousands separators and ends with a period when nothing failed,
        /// otherwise with the number of files that could not be moved.
        /// </summary>
        public string Message()
        {
            return RecycledPaths.Count.ToString("N0") + " files (" + JunkCleanerService.FormatBytes(Bytes) + ") moved to the Recycle Bin" + (Errors.Count == 0 ? "." : "; " + Errors.Count.ToString("N0") + " could not be moved.");
        }
    }
}
