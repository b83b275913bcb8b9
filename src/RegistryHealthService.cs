/*
 * Finds leftover registry entries that point at programs, DLLs or startup entries that no longer
 * exist, backs them up to a regedit-format file, removes them, and can write the newest backup
 * back. Scan walks fixed Run, compatibility-layer, App Paths, StartupApproved and AppInit
 * locations through ForEachValue and records each finding with the exact text DataText produced.
 * FixSelected rereads each finding with the same DataText, so only entries whose text is unchanged
 * since the scan go on, and it writes the backup before it removes anything. RestoreLatestBackup
 * parses that file line by line with WriteValue, the inverse of ValueLine, so the two formats must
 * change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    internal static class RegistryHealthService
    {
        /// <summary>
        /// Run32Path and Windows32Path are the WOW6432Node copies that 32-bit programs see; Scan
        /// reads them only under HKLM.
        /// </summary>
        private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string Run32Path = "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string LayersPath = "Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers";
        private const string AppPathsPath = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths";
        /// <summary>
        /// Ends in a backslash because ScanApproved appends the subkey name, "Run" or "Run32".
        /// </summary>
        private const string ApprovedPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\";
        private const string WindowsPath = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows";
        private const string Windows32Path = "Software\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion\\Windows";
        /// <summary>
        /// Both the category shown in the grid and the marker Remove checks to trim the value
        /// instead of deleting it.
        /// </summary>
        private const string AppInitCategory = "Missing AppInit DLL";

        /// <summary>
        /// Backups live under the user's local app data, next to the product's other data.
        /// </summary>
        private static string BackupFolder
        {
            // The path is rebuilt on every read and nothing is created here; WriteBackup creates
            // the folder and LatestBackupPath treats a missing folder as no backup.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.CompanyName, "PC Booster Pro", "RegistryBackups"); }
        }

        /// <summary>
        /// Read-only. Reports only entries whose referenced file or owning entry is gone; a
        /// location that cannot be read is skipped.
        /// </summary>
        public static RegistryScanResult Scan(CancellationToken token)
        {
            RegistryScanResult result = new RegistryScanResult();
            // HKCU and HKLM get the same four checks; the 32-bit Run key and the AppInit values
            // are only checked machine-wide, so they follow once after the loop.
            foreach (string hive in new string[] { "HKCU", "HKLM" })
            {
                // Cancellation throws OperationCanceledException out of Scan between checks, so a
                // cancelled scan returns no partial result.
                token.ThrowIfCancellationRequested();
                ScanRun(result, hive, RunPath);
                token.ThrowIfCancellationRequested();
                ScanLayers(result, hive);
                token.ThrowIfCancellationRequested();
                ScanAppPaths(result, hive);
                token.ThrowIfCancellationRequested();
                ScanApproved(result, hive, "Run", RunPath);
            }
            token.ThrowIfCancellationRequested();
            ScanRun(result, "HKLM", Run32Path);
            ScanApproved(result, "HKLM", "Run32", Run32Path);
            ScanAppInit(result, WindowsPath);
            ScanAppInit(result, Windows32Path);
            // Success is set even when some locations could not be read, since each check swallows
            // access errors.
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Rechecks every target against its current data, backs up the ones that still match,
        /// then removes them. A value that changed since the scan is left alone.
        /// </summary>
        public static RegistryFixResult FixSelected(List<RegistryFixTarget> targets, bool elevated)
        {
            RegistryFixResult result = new RegistryFixResult();
            List<RegistryFixTarget> verified = new List<RegistryFixTarget>();
            List<string> notes = new List<string>();
            // Each target lands in exactly one bucket: Errors when it cannot be read, verified
            // when its data still matches, Skipped otherwise.
            foreach (RegistryFixTarget target in targets)
            {
                string current;
                try { current = CurrentData(target); }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
                {
                    result.Errors++;
                    notes.Add(target.Item + " could not be read: " + ex.Message);
                    continue;
                }
                // The comparison is on DataText strings, the same conversion the scan used; a null
                // current means the key or value is gone.
                if (current != null && current == target.Data)
                {
                    verified.Add(target);
                    continue;
                }
                result.Skipped++;
                notes.Add(target.Item + (current == null ? " is already gone." : " changed since the scan and was left alone."));
            }

            // With nothing verified, no backup file is written and BackupPath stays null.
            if (verified.Count > 0)
            {
                // The backup is written before any removal; if it fails the method returns with
                // every verified target counted as an error and the registry untouched.
                try { result.BackupPath = WriteBackup(verified); }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
                {
                    result.Errors += verified.Count;
                    result.Message = "The backup could not be written, so nothing was changed: " + ex.Message;
                    return result;
                }
                foreach (RegistryFixTarget target in verified)
                {
                    try
                    {
                        // Removal failures are handled per target, so the loop continues, and the
                        // backup also covers entries that were left in place.
                        Remove(target);
                        result.Fixed++;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
                    {
                        result.Errors++;
                        // A failure on an all-users entry without elevation is reported as a
                        // rights problem instead of the exception text.
                        notes.Add(target.Item + (target.Hive == "HKLM" && !elevated ? " needs administrator rights." : " could not be changed: " + ex.Message));
                    }
                }
            }

            // True when something was fixed or nothing failed: 0 fixed, 2 skipped, 0 errors
            // succeeds; 0 fixed, 0 skipped, 1 error fails; 1 fixed, 3 errors still succeeds.
            result.Success = result.Fixed > 0 || result.Errors == 0;
            // For example "2 fixed, 1 skipped, 1 error." followed by each note, such as "X is
            // already gone."
            result.Message = result.Fixed.ToString() + " fixed, " + result.Skipped.ToString() + " skipped, " + result.Errors.ToString() + " error" + (result.Errors == 1 ? "." : "s.") + (notes.Count == 0 ? string.Empty : " " + string.Join(" ", notes.ToArray()));
            return result;
        }

        /// <summary>
        /// Writes back every value of the newest backup, creating keys that were removed.
        /// </summary>
        public static RegistryFixResult RestoreLatestBackup()
        {
            string path = LatestBackupPath();
            if (path == null) return new RegistryFixResult { Success = false, Message = "No registry health backup was found." };
            RegistryFixResult result = new RegistryFixResult { BackupPath = path };
            // Only one key is open at a time; each section header closes the previous key, and the
            // finally block closes the last one even when reading the file throws.
            RegistryKey key = null;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Only section headers and value lines are acted on; the version line and
                    // blank lines fall through both branches.
                    if (line.StartsWith("["))
                    {
                        if (key != null) key.Close();
                        key = null;
                        // Drops the brackets and splits at the first backslash:
                        // [HKEY_CURRENT_USER\Software\X] gives root HKEY_CURRENT_USER and path
                        // Software\X, which Root maps back to a hive.
                        string name = line.Substring(1, line.Length - 2);
                        int slash = name.IndexOf('\\');
                        // CreateSubKey opens an existing key or recreates one that a fix deleted,
                        // parents included.
                        try { key = Root(name.Substring(0, slash)).CreateSubKey(name.Substring(slash + 1)); }
                        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
                        {
                            // The key stays null here, so this section's value lines are skipped
                            // without being counted; only the header adds an error.
                            result.Errors++;
                        }
                    }
                    else if (key != null && (line.StartsWith("@=") || line.StartsWith("\"")))
                    {
                        try
                        {
                            WriteValue(key, line);
                            result.Fixed++;
                        }
                        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
                        {
                            result.Errors++;
                        }
                    }
                }
            }
            finally
            {
                if (key != null) key.Close();
            }
            // Unlike FixSelected, a restore succeeds only when at least one value was written and
            // none failed.
            result.Success = result.Fixed > 0 && result.Errors == 0;
            result.Message = result.Fixed.ToString() + " registry value" + (result.Fixed == 1 ? " was" : "s were") + " restored from " + Path.GetFileName(path) + (result.Errors == 0 ? "." : "; " + result.Errors.ToString() + " could not be written (all-users entries need administrator rights).");
            return result;
        }

        /// <summary>
        /// The newest backup file, or null when none exists.
        /// </summary>
        public static string LatestBackupPath()
        {
            // Returns null both for a missing folder and for one with no backup files.
            if (!Directory.Exists(BackupFolder)) return null;
            string[] files = Directory.GetFiles(BackupFolder, "RegistryHealth-*.reg");
            if (files.Length == 0) return null;
            // The timestamp in the name is fixed-width with the most significant part first, so
            // ordinal order is chronological and the last entry is the newest.
            Array.Sort(files, StringComparer.Ordinal);
            return files[files.Length - 1];
        }

        private static void ScanRun(RegistryScanResult result, string hive, string path)
        {
            ForEachValue(hive, path, delegate(RegistryKey key, string name)
            {
                string data = DataText(key, name);
                string program = ProgramPath(data);
                // The default unnamed value is skipped. IsMissing decides the rest, so a bare
                // program name or a network path is never reported.
                if (name.Length > 0 && IsMissing(program))
                    Add(result, "Invalid startup command", hive, path, name, data, name, "The startup command's program no longer exists: " + program);
            });
        }

        private static void ScanLayers(RegistryScanResult result, string hive)
        {
            ForEachValue(hive, LayersPath, delegate(RegistryKey key, string name)
            {
                // Layers value names are the program paths themselves, so the name, not the data,
                // is checked.
                if (IsMissing(Environment.ExpandEnvironmentVariables(name)))
                    Add(result, "Stale compatibility setting", hive, LayersPath, name, DataText(key, name), name, "Compatibility settings for a program that no longer exists.");
            });
        }

        private static void ScanAppPaths(RegistryScanResult result, string hive)
        {
            try
            {
                // App Paths entries are subkeys, one per program, whose default value holds the
                // program path.
                using (RegistryKey paths = Root(hive).OpenSubKey(AppPathsPath))
                {
                    if (paths == null) return;
                    foreach (string name in paths.GetSubKeyNames())
                    {
                        using (RegistryKey app = paths.OpenSubKey(name))
                        {
                            // A subkey without a default value gives null data; ProgramPath turns
                            // that into an empty string, which IsMissing rejects.
                            string data = app == null ? null : DataText(app, string.Empty);
                            string program = ProgramPath(data);
                            // The finding has a null ValueName, so Remove deletes the whole subkey
                            // and WriteBackup exports it with all its children.
                            if (IsMissing(program))
                                Add(result, "Broken App Path", hive, AppPathsPath + "\\" + name, null, data, name, "The registered program no longer exists: " + program);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException) { }
        }

        /// <summary>
        /// A StartupApproved value is orphaned when the Run key it belongs to has no value of that name.
        /// </summary>
        private static void ScanApproved(RegistryScanResult result, string hive, string approvedName, string runPath)
        {
            // Case-insensitive like registry value names; the Run key's default value is added too
            // but never matches, since empty names are skipped below.
            HashSet<string> entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Run names are collected before StartupApproved is read; an absent Run key leaves the
            // set empty, so every approval value under it is reported.
            ForEachValue(hive, runPath, delegate(RegistryKey key, string name) { entries.Add(name); });
            ForEachValue(hive, ApprovedPath + approvedName, delegate(RegistryKey key, string name)
            {
                if (name.Length > 0 && !entries.Contains(name))
                    Add(result, "Orphaned startup state", hive, ApprovedPath + approvedName, name, DataText(key, name), name, "Startup approval state for a startup entry that no longer exists.");
            });
        }

        private static void ScanAppInit(RegistryScanResult result, string path)
        {
            ForEachValue("HKLM", path, delegate(RegistryKey key, string name)
            {
                // Only AppInit_DLLs is examined; other values of the Windows key are visited and
                // ignored.
                if (!String.Equals(name, "AppInit_DLLs", StringComparison.OrdinalIgnoreCase)) return;
                string data = DataText(key, name);
                List<string> missing = new List<string>();
                // The list is split on spaces and commas and each name is expanded; a relative DLL
                // name is not rooted, so it never counts as missing.
                foreach (string dll in SplitDlls(data))
                    if (IsMissing(Environment.ExpandEnvironmentVariables(dll))) missing.Add(dll);
                // One finding covers the whole value; Remove later rewrites it with only the DLLs
                // that still exist.
                if (missing.Count > 0)
                    Add(result, AppInitCategory, "HKLM", path, name, data, name, "Names DLLs that no longer exist: " + string.Join(", ", missing.ToArray()));
            });
        }

        private static void ForEachValue(string hive, string path, Action<RegistryKey, string> visit)
        {
            try
            {
                // A missing key is not an error: OpenSubKey returns null and nothing is visited.
                using (RegistryKey key = Root(hive).OpenSubKey(path))
                {
                    if (key == null) return;
                    // The key is opened read-only and stays open through every callback so
                    // visitors can read from it; access errors thrown inside a visitor are
                    // swallowed too, ending the walk of that key.
                    foreach (string name in key.GetValueNames()) visit(key, name);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException) { }
        }

        private static void Add(RegistryScanResult result, string category, string hive, string keyPath, string valueName, string data, string item, string detail)
        {
            // Scope is derived from the hive; Item is the value or subkey name shown in the grid
            // and used in FixSelected's notes.
            result.Findings.Add(new RegistryFixTarget
            {
                Category = category,
                Scope = hive == "HKLM" ? "All users" : "Current user",
                Item = item,
                Detail = detail,
                Hive = hive,
                KeyPath = keyPath,
                ValueName = valueName,
                Data = data
            });
        }

        /// <summary>
        /// The program of a command line: the quoted part, or else the first space-separated prefix
        /// that exists, or else the prefix ending in .exe, or else the first word.
        /// </summary>
        private static string ProgramPath(string command)
        {
            // Variables are expanded before splitting, so %ProgramFiles% paths become real folders
            // for the File.Exists probes.
            string text = Environment.ExpandEnvironmentVariables(command ?? string.Empty).Trim();
            if (text.StartsWith("\""))
            {
                int end = text.IndexOf('"', 1);
                // A quoted command yields its quoted text, or the rest of the line when no closing
                // quote follows: "C:\A B\x.exe" /s gives C:\A B\x.exe.
                return end < 0 ? text.Substring(1) : text.Substring(1, end - 1);
            }
            string[] words = text.Split(' ');
            string prefix = null;
            string named = null;
            // Unquoted paths may contain spaces, so words are rejoined one at a time: for
            // C:\Program Files\App\app.exe -x the prefixes are C:\Program, then C:\Program
            // Files\App\app.exe, returned if that file exists and otherwise kept as named for
            // ending in .exe.
            foreach (string word in words)
            {
                prefix = prefix == null ? word : prefix + " " + word;
                if (File.Exists(prefix)) return prefix;
                if (named == null && prefix.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) named = prefix;
            }
            // Without an .exe prefix the first word is returned; an empty command gives the empty
            // string.
            return named ?? words[0];
        }

        /// <summary>
        /// True only for a full local path on a drive that exists whose file does not. Bare names
        /// (found through PATH), network paths and paths on absent drives are not findings.
        /// </summary>
        private static bool IsMissing(string path)
        {
            try
            {
                // A path that is not rooted is a bare name Windows would search for, and a leading
                // \\ marks a UNC path; neither is judged here.
                if (String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.StartsWith("\\\\")) return false;
                string root = Path.GetPathRoot(path);
                // A path naming an existing directory counts as present. Example:
                // C:\Tools\gone.exe with C:\ present and no such file or folder returns true.
                return !String.IsNullOrEmpty(root) && Directory.Exists(root) && !File.Exists(path) && !Directory.Exists(path);
            }
            catch (ArgumentException) { return false; }
        }

        private static string[] SplitDlls(string data)
        {
            // Empty entries are dropped, so "a.dll,  b.dll" yields a.dll and b.dll.
            return (data ?? string.Empty).Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static RegistryKey Root(string hive)
        {
            // Accepts both the short names stored in findings and the full names in backup
            // headers; any other text maps to HKCU.
            return hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine : Registry.CurrentUser;
        }

        private static string DataText(RegistryKey key, string name)
        {
            // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so the scan's Data and the
            // fix's recheck compare the raw value.
            object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // Binary data becomes dash-separated hex such as 01-0A-FF and multi-strings are joined
            // with newlines; these strings are only compared and shown, never written back.
            if (value is byte[]) return BitConverter.ToString((byte[])value);
            if (value is string[]) return string.Join("\n", (string[])value);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string CurrentData(RegistryFixTarget target)
        {
            using (RegistryKey key = Root(target.Hive).OpenSubKey(target.KeyPath))
            {
                if (key == null) return null;
                // A null ValueName reads the key's default value, which is what App Paths findings
                // were scanned from.
                return DataText(key, target.ValueName ?? string.Empty);
            }
        }

        private static void Remove(RegistryFixTarget target)
        {
            // A whole-key finding deletes the subkey and everything under it.
            if (target.ValueName == null)
            {
                Root(target.Hive).DeleteSubKeyTree(target.KeyPath);
                return;
            }
            using (RegistryKey key = Root(target.Hive).OpenSubKey(target.KeyPath, true))
            {
                // A key that vanished after verification is left alone and the caller still counts
                // the target as fixed.
                if (key == null) return;
                if (target.Category != AppInitCategory)
                {
                    key.DeleteValue(target.ValueName, false);
                    return;
                }
                // AppInit_DLLs keeps the DLLs that still exist; only the missing ones are dropped.
                List<string> kept = new List<string>();
                // Rebuilt from the scanned Data, which FixSelected has just checked against the
                // current value: "good.dll C:\Gone\x.dll" becomes "good.dll", with the kept names
                // joined by single spaces.
                foreach (string dll in SplitDlls(target.Data))
                    if (!IsMissing(Environment.ExpandEnvironmentVariables(dll))) kept.Add(dll);
                // The existing value kind is read and reused, so the value keeps its registry
                // type.
                key.SetValue(target.ValueName, string.Join(" ", kept.ToArray()), key.GetValueKind(target.ValueName));
            }
        }

        /// <summary>
        /// Writes a regedit-format (.reg) file of exactly the values and keys the fix will change.
        /// </summary>
        private static string WriteBackup(List<RegistryFixTarget> targets)
        {
            // The header line regedit requires; each target then adds its own section, so a key
            // with several findings appears in several sections.
            StringBuilder text = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            foreach (RegistryFixTarget target in targets)
            {
                using (RegistryKey key = Root(target.Hive).OpenSubKey(target.KeyPath))
                {
                    // Whole-key targets are exported recursively; value targets export only that
                    // one value under its key header.
                    if (target.ValueName == null) ExportKey(text, target.Hive, target.KeyPath, key);
                    else text.Append("\r\n[" + RootName(target.Hive) + "\\" + target.KeyPath + "]\r\n" + ValueLine(key, target.ValueName) + "\r\n");
                }
            }
            Directory.CreateDirectory(BackupFolder);
            // The millisecond timestamp is fixed width, so two fixes in the same second get
            // different names and LatestBackupPath can sort by name.
            string path = Path.Combine(BackupFolder, "RegistryHealth-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".reg");
            // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark, the encoding of
            // version 5.00 .reg files.
            File.WriteAllText(path, text.ToString(), Encoding.Unicode);
            return path;
        }

        private static void ExportKey(StringBuilder text, string hive, string path, RegistryKey key)
        {
            text.Append("\r\n[" + RootName(hive) + "\\" + path + "]\r\n");
            // Values come before subkeys and each subkey gets its own header with the full path,
            // so RestoreLatestBackup recreates parents before children.
            foreach (string name in key.GetValueNames()) text.Append(ValueLine(key, name) + "\r\n");
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(name)) ExportKey(text, hive, path + "\\" + name, child);
            }
        }

        private static string RootName(string hive)
        {
            return hive == "HKLM" ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
        }

        private static string ValueLine(RegistryKey key, string name)
        {
            object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // The default value is written as @, any other as its quoted, escaped name.
            string label = name.Length == 0 ? "@" : Quote(name);
            switch (key.GetValueKind(name))
            {
                case RegistryValueKind.String:
                    return label + "=" + Quote((string)value);
                case RegistryValueKind.DWord:
                    // A DWord is read as int; x8 gives eight hex digits, so 1 gives dword:00000001
                    // and -1 gives dword:ffffffff.
                    return label + "=dword:" + ((int)value).ToString("x8", CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord:
                    // The eight bytes come in BitConverter order, little-endian on Windows: 1
                    // gives hex(b):01,00,00,00,00,00,00,00.
                    return label + "=hex(b):" + Hex(BitConverter.GetBytes((long)value));
                case RegistryValueKind.ExpandString:
                    // Written as UTF-16 bytes with a terminating NUL, so %VAR% text survives
                    // unexpanded.
                    return label + "=hex(2):" + Hex(Encoding.Unicode.GetBytes((string)value + "\0"));
                case RegistryValueKind.MultiString:
                    // Strings are NUL-separated and end with a double NUL, the REG_MULTI_SZ
                    // layout.
                    return label + "=hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0"));
                default:
                    // Every other kind, binary included, is cast to byte[] and written as plain
                    // hex.
                    return label + "=hex:" + Hex((byte[])value);
            }
        }

        private static string Quote(string text)
        {
            // Only backslashes and double quotes are escaped, each with a backslash; Unquote
            // reverses exactly these two.
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Hex(byte[] bytes)
        {
            // BitConverter gives 0A-FF; this turns it into the regedit form 0a,ff.
            return BitConverter.ToString(bytes).Replace('-', ',').ToLowerInvariant();
        }

        /// <summary>
        /// Parses one value line of the backup and writes it to the key.
        /// </summary>
        private static void WriteValue(RegistryKey key, string line)
        {
            // For a default value (@=) the data starts after index 1; for a named value Unquote
            // returns the closing quote's index, and the next = after it marks where the data
            // starts.
            int index = 1;
            string name = string.Empty;
            if (!line.StartsWith("@="))
            {
                name = Unquote(line, out index);
                index = line.IndexOf('=', index);
            }
            string data = line.Substring(index + 1);
            // The data prefix picks the kind, mirroring the formats ValueLine writes.
            if (data.StartsWith("\""))
                key.SetValue(name, Unquote(data, out index), RegistryValueKind.String);
            else if (data.StartsWith("dword:"))
                key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber, CultureInfo.InvariantCulture)), RegistryValueKind.DWord);
            else if (data.StartsWith("hex(b):"))
                key.SetValue(name, BitConverter.ToInt64(ParseHex(data.Substring(7)), 0), RegistryValueKind.QWord);
            else if (data.StartsWith("hex(2):"))
                key.SetValue(name, Encoding.Unicode.GetString(ParseHex(data.Substring(7))).TrimEnd('\0'), RegistryValueKind.ExpandString);
            else if (data.StartsWith("hex(7):"))
                key.SetValue(name, Encoding.Unicode.GetString(ParseHex(data.Substring(7))).TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
            else
                key.SetValue(name, ParseHex(data.Substring(data.IndexOf(':') + 1)), RegistryValueKind.Binary);
        }

        /// <summary>
        /// Reads the quoted string that starts the text, undoing the \\ and \" escapes; end is the
        /// index of its closing quote.
        /// </summary>
        private static string Unquote(string text, out int end)
        {
            StringBuilder value = new StringBuilder();
            // end starts after the opening quote; a backslash makes the next character literal, so
            // an escaped quote does not end the string, and the escaped text a\\b yields a\b.
            for (end = 1; end < text.Length && text[end] != '"'; end++)
            {
                if (text[end] == '\\' && end + 1 < text.Length) end++;
                value.Append(text[end]);
            }
            return value.ToString();
        }

        private static byte[] ParseHex(string text)
        {
            // Whitespace around each byte is trimmed and empty parts are skipped, so a trailing
            // comma yields no extra byte.
            string[] parts = text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++) bytes[i] = Convert.ToByte(parts[i].Trim(), 16);
            return bytes;
        }
    }
}
