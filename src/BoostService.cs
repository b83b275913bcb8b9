/*
 * Switches a set of per-user Windows registry values and SystemParametersInfo effects to lighter
 * settings, and can put the registry values back. Apply first calls SaveBackupOnce, which copies
 * each original value into a backup subkey and returns the settings whose originals are recorded.
 * Apply writes only those settings, then calls the system-parameter APIs, broadcasts
 * WM_SETTINGCHANGE and stores the profile name and a UTC timestamp. Restore reads the same backup
 * subkey and writes each saved value, with its saved kind, back to its original path.
 * NeedsOptimizationSuggestion and TryGetCurrentProfile read the stored status, so the status
 * values written by Apply and deleted by Restore decide what those two report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Holds no instance state: all shared data is the ShellPreferences table plus the registry
    /// itself, so calls from different places act on the same HKCU keys and backup subkey.
    /// </summary>
    internal static class BoostService
    {
        /// <summary>
        /// Flags passed to every SystemParametersInfo set call so each change is written to the
        /// user profile and announced to other windows.
        /// </summary>
        private const uint UpdateIniFile = 0x0001;
        private const uint SendChange = 0x0002;
        /// <summary>
        /// SystemParametersInfo action codes, each used only through Apply or SetBooleanEffect
        /// below.
        /// </summary>
        private const uint SpiSetAnimation = 0x0049;
        private const uint SpiSetFontSmoothing = 0x004B;
        private const uint SpiSetMenuAnimation = 0x1003;
        private const uint SpiSetComboBoxAnimation = 0x1005;
        private const uint SpiSetListBoxSmoothScrolling = 0x1007;
        private const uint SpiSetGradientCaptions = 0x1009;
        private const uint SpiSetMenuFade = 0x1013;
        private const uint SpiSetSelectionFade = 0x1015;
        private const uint SpiSetTooltipAnimation = 0x1017;
        private const uint SpiSetTooltipFade = 0x1019;
        private const uint SpiSetCursorShadow = 0x101B;
        private const uint SpiSetDropShadow = 0x1025;
        private const uint SpiSetUiEffects = 0x103F;
        private const uint SpiSetClientAreaAnimation = 0x1043;
        private const uint SpiSetFontSmoothingType = 0x200B;
        /// <summary>
        /// Passed as the pointer argument of the font-smoothing-type call, so the number travels as
        /// the value rather than as an address.
        /// </summary>
        private const uint ClearType = 2;
        /// <summary>
        /// Message and flag for the broadcasts at the end of Apply and Restore; the abort flag
        /// stops a hung window from holding up the call for the full timeout.
        /// </summary>
        private const uint WmSettingChange = 0x001A;
        private const uint AbortIfHung = 0x0002;
        /// <summary>
        /// The broadcast window handle, so every top-level window receives the setting-change
        /// message.
        /// </summary>
        private static readonly IntPtr Broadcast = new IntPtr(0xffff);
        /// <summary>
        /// Start and taskbar values that Apply writes, SaveBackupOnce backs up, Restore restores
        /// and SelfTest checks; adding an entry here is enough for it to be backed up, written and
        /// restored, because all four iterate this array.
        /// </summary>
        private static readonly ShellPreference[] ShellPreferences = new ShellPreference[] {
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Search", "SearchboxTaskbarMode", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ShowTaskViewButton", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarDa", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Feeds", "ShellFeedsTaskbarViewMode", 2),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowPinnedSection", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowRecentSection", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowAllAppsSection", 1),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowAllPinsList", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "AllAppsViewMode", 2),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_NotifyNewApps", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_TrackDocs", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_TrackProgs", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_IrisRecommendations", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_AccountNotifications", 0),
            new ShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "SystemPaneSuggestionsEnabled", 0)
        };

        /// <summary>
        /// Overload for actions whose argument fits in the pointer slot; SetBooleanEffect passes 0
        /// or 1 there as a value, not an address.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint parameter, IntPtr value, uint flags);

        /// <summary>
        /// Overload for the animation action, which needs a pointer to an AnimationInfo struct.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint parameter, ref AnimationInfo value, uint flags);

        /// <summary>
        /// The string argument is the area name that listeners read from the setting-change
        /// message; the result is not used by callers here.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, UIntPtr word, string text, uint flags, uint timeout, out UIntPtr result);

        /// <summary>
        /// Sequential layout matches the native two-field structure, so the struct can be passed by
        /// reference without conversion.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AnimationInfo
        {
            /// <summary>
            /// Must hold the struct's own byte size before the call; Apply fills it from
            /// Marshal.SizeOf, which gives 8 for these two 4-byte fields.
            /// </summary>
            public uint Size;
            /// <summary>
            /// Zero turns off the minimize and restore animation when passed to the animation
            /// action.
            /// </summary>
            public int MinAnimate;
        }

        /// <summary>
        /// Runs the backup, registry writes, system-parameter calls, broadcasts and status write in
        /// that order; the backup must come first because each write is allowed only when its
        /// original value is already recorded.
        /// </summary>
        public static BoostResult Apply(BoostProfile profile)
        {
            try
            {
                // Keys in this set are "path|name" identities; a setting missing from it is listed
                // as skipped and never written, so Restore can always undo what Apply changes.
                HashSet<string> restorable = SaveBackupOnce();
                List<string> skipped = new List<string>();
                int changed = 0;
                // Only Medium keeps thumbnails and smoothed fonts; every other profile value,
                // including High and Ultra, takes the stricter branch of each ternary below.
                bool medium = profile == BoostProfile.Medium;
                // Each call adds one to changed on a successful write, or adds a readable label to
                // skipped when the value has no backup or the write is refused.
                TrySetDword(restorable, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects", "VisualFXSetting", medium ? 3 : 2, skipped, ref changed);
                TrySetDword(restorable, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "IconsOnly", medium ? 0 : 1, skipped, ref changed);
                TrySetDword(restorable, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ListviewAlphaSelect", 0, skipped, ref changed);
                TrySetDword(restorable, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ListviewShadow", 0, skipped, ref changed);
                TrySetDword(restorable, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarAnimations", 0, skipped, ref changed);
                TrySetDword(restorable, "Software\\Microsoft\\Windows\\DWM", "EnableAeroPeek", 0, skipped, ref changed);
                TrySetString(restorable, "Control Panel\\Desktop", "DragFullWindows", "0", skipped, ref changed);
                TrySetString(restorable, "Control Panel\\Desktop", "MenuShowDelay", "80", skipped, ref changed);
                TrySetString(restorable, "Control Panel\\Desktop\\WindowMetrics", "MinAnimate", "0", skipped, ref changed);
                // Medium writes "2" here and 2 for FontSmoothingType; other profiles write "0" and
                // 0, matching the SystemParametersInfo font calls further down.
                TrySetString(restorable, "Control Panel\\Desktop", "FontSmoothing", medium ? "2" : "0", skipped, ref changed);
                TrySetDword(restorable, "Control Panel\\Desktop", "FontSmoothingType", medium ? 2 : 0, skipped, ref changed);
                // Writes each shell preference's BoostValue through the same backup gate, so a
                // refused Start or taskbar value shows up in skipped under its label from
                // FriendlySettingName.
                foreach (ShellPreference preference in ShellPreferences)
                {
                    TrySetDword(restorable, preference.Path, preference.Name, preference.BoostValue, skipped, ref changed);
                }

                // These calls change the live session settings directly; their return values are
                // ignored, and they are counted by the fixed number added to ChangedSettings, not
                // through changed.
                SetBooleanEffect(SpiSetUiEffects, false);
                SetBooleanEffect(SpiSetClientAreaAnimation, false);
                SetBooleanEffect(SpiSetMenuAnimation, false);
                SetBooleanEffect(SpiSetComboBoxAnimation, false);
                SetBooleanEffect(SpiSetListBoxSmoothScrolling, false);
                SetBooleanEffect(SpiSetGradientCaptions, false);
                SetBooleanEffect(SpiSetMenuFade, false);
                SetBooleanEffect(SpiSetSelectionFade, false);
                SetBooleanEffect(SpiSetTooltipAnimation, false);
                SetBooleanEffect(SpiSetTooltipFade, false);
                SetBooleanEffect(SpiSetCursorShadow, false);
                SetBooleanEffect(SpiSetDropShadow, false);

                // The animation action takes its struct size twice: in the Size field and as the
                // uiParam argument.
                AnimationInfo animation = new AnimationInfo();
                animation.Size = (uint)Marshal.SizeOf(typeof(AnimationInfo));
                animation.MinAnimate = 0;
                // The same flag pair as the other calls, so this change is also written to the
                // profile and announced.
                SystemParametersInfo(SpiSetAnimation, animation.Size, ref animation, UpdateIniFile | SendChange);
                // The on or off state goes in the uiParam slot for this action, 1 for Medium and 0
                // otherwise.
                SystemParametersInfo(SpiSetFontSmoothing, medium ? 1u : 0u, IntPtr.Zero, UpdateIniFile | SendChange);
                // Only Medium selects a smoothing type; the other profiles turn smoothing off on
                // the previous line, so a type would have no effect.
                if (medium) SystemParametersInfo(SpiSetFontSmoothingType, 0, new IntPtr(ClearType), UpdateIniFile | SendChange);

                UIntPtr ignored;
                // Each broadcast names one area and waits up to 1500 milliseconds, so shell and
                // taskbar listeners reload the registry values written above.
                SendMessageTimeout(Broadcast, WmSettingChange, UIntPtr.Zero, "WindowMetrics", AbortIfHung, 1500, out ignored);
                SendMessageTimeout(Broadcast, WmSettingChange, UIntPtr.Zero, "ShellState", AbortIfHung, 1500, out ignored);
                SendMessageTimeout(Broadcast, WmSettingChange, UIntPtr.Zero, "TraySettings", AbortIfHung, 1500, out ignored);

                // The status write has its own try block so a refused status key adds one skipped
                // entry instead of turning the whole result into a failure.
                try
                {
                    // NeedsOptimizationSuggestion and TryGetCurrentProfile read these two values
                    // back, and Restore deletes them only after a complete restore.
                    using (RegistryKey appKey = Registry.CurrentUser.CreateSubKey("Software\\raldaLia Clouds\\PC Booster Pro"))
                    {
                        appKey.SetValue("LastBoostProfile", profile.ToString(), RegistryValueKind.String);
                        // The "o" round-trip format is parsed later with RoundtripKind, so the
                        // value reads back as a UTC time that can be compared with
                        // DateTime.UtcNow.
                        appKey.SetValue("LastBoostUtc", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                    }
                }
                catch (UnauthorizedAccessException) { AddSkipped(skipped, "remembered boost status"); }
                catch (SecurityException) { AddSkipped(skipped, "remembered boost status"); }

                // Chooses the message text by profile; any profile other than Medium or Ultra gets
                // the High text.
                string applied = medium
                    ? "Medium boost is active. Start hides the Pinned and Recent sections and shows All apps in List view where supported; recently added, recent files, most-used apps, recommendations, taskbar Search, Widgets/News and Task View are off where Windows permits. Existing Start pins are preserved. Thumbnails and smooth font edges stay on."
                    : profile == BoostProfile.Ultra
                    ? "Ultra boost is active. The quiet Start/taskbar baseline, high-performance visuals and reviewed optional-service profile are applied where Windows permits."
                    : "High boost is active. The quiet Start/taskbar baseline, Windows visual effects, thumbnails and font smoothing are off where Windows permits.";
                // Builds a sentence that is empty when nothing was skipped; for example, two
                // skipped labels give " 2 protected or policy-managed settings were left
                // unchanged: Widgets, Task View."
                string skippedNote = skipped.Count == 0 ? string.Empty : " " + skipped.Count.ToString() + " protected or policy-managed setting" + (skipped.Count == 1 ? " was" : "s were") + " left unchanged: " + string.Join(", ", skipped.ToArray()) + ".";
                // Success stays true even when some settings were skipped; Partial and
                // SkippedSettings tell the caller about the skipped ones.
                return new BoostResult
                {
                    Success = true,
                    Partial = skipped.Count > 0,
                    // Twelve effects, animation and font smoothing, plus ClearType for Medium.
                    ChangedSettings = changed + (medium ? 15 : 14),
                    SkippedSettings = skipped.Count,
                    Message = applied + skippedNote
                };
            }
            catch (Exception ex)
            {
                // Any exception not caught by the per-setting helpers ends up here and becomes a
                // failed result that carries the exception message.
                return new BoostResult { Success = false, Message = ex.Message, ChangedSettings = 0 };
            }
        }

        /// <summary>
        /// Writes back every value that has a backup entry, broadcasts the change, and clears the
        /// boost status only when nothing was refused.
        /// </summary>
        public static BoostResult Restore()
        {
            try
            {
                List<string> skipped = new List<string>();
                int restored = 0;
                // Opened read-only; Restore leaves the backup values in place, so a later Apply
                // reuses the originals captured the first time.
                using (RegistryKey backup = Registry.CurrentUser.OpenSubKey("Software\\raldaLia Clouds\\PC Booster Pro\\VisualEffectsBackup"))
                {
                    // Without a backup subkey there is nothing to restore, so no registry value is
                    // touched and no broadcast is sent.
                    if (backup == null)
                        return new BoostResult { Success = false, Message = "No saved Windows visual-effects settings were found." };
                    TryRestoreValue(backup, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects", "VisualFXSetting", skipped, ref restored);
                    TryRestoreValue(backup, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "IconsOnly", skipped, ref restored);
                    TryRestoreValue(backup, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ListviewAlphaSelect", skipped, ref restored);
                    TryRestoreValue(backup, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ListviewShadow", skipped, ref restored);
                    TryRestoreValue(backup, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarAnimations", skipped, ref restored);
                    TryRestoreValue(backup, "Software\\Microsoft\\Windows\\DWM", "EnableAeroPeek", skipped, ref restored);
                    TryRestoreValue(backup, "Control Panel\\Desktop", "DragFullWindows", skipped, ref restored);
                    TryRestoreValue(backup, "Control Panel\\Desktop", "MenuShowDelay", skipped, ref restored);
                    TryRestoreValue(backup, "Control Panel\\Desktop\\WindowMetrics", "MinAnimate", skipped, ref restored);
                    TryRestoreValue(backup, "Control Panel\\Desktop", "FontSmoothing", skipped, ref restored);
                    TryRestoreValue(backup, "Control Panel\\Desktop", "FontSmoothingType", skipped, ref restored);
                    // Apply never writes this value, but SaveBackupOnce captures it, so it is
                    // restored together with the others.
                    TryRestoreValue(backup, "Control Panel\\Desktop", "UserPreferencesMask", skipped, ref restored);
                    // Restores the shell preferences from the same table Apply used, so both
                    // methods cover the same 15 entries.
                    foreach (ShellPreference preference in ShellPreferences)
                        TryRestoreValue(backup, preference.Path, preference.Name, skipped, ref restored);
                }
                // The same three area broadcasts as Apply, so listeners reload the restored
                // values.
                UIntPtr ignored;
                SendMessageTimeout(Broadcast, WmSettingChange, UIntPtr.Zero, "WindowMetrics", AbortIfHung, 1500, out ignored);
                SendMessageTimeout(Broadcast, WmSettingChange, UIntPtr.Zero, "ShellState", AbortIfHung, 1500, out ignored);
                SendMessageTimeout(Broadcast, WmSettingChange, UIntPtr.Zero, "TraySettings", AbortIfHung, 1500, out ignored);
                // Clearing the status only after a complete restore keeps TryGetCurrentProfile
                // reporting the boost while any setting is still in its boosted state; with zero
                // restored nothing changed, so the status is also kept.
                if (skipped.Count == 0 && restored > 0)
                {
                    try
                    {
                        using (RegistryKey appKey = Registry.CurrentUser.CreateSubKey("Software\\raldaLia Clouds\\PC Booster Pro"))
                        {
                            appKey.DeleteValue("LastBoostProfile", false);
                            appKey.DeleteValue("LastBoostUtc", false);
                        }
                    }
                    catch (UnauthorizedAccessException) { AddSkipped(skipped, "remembered boost status"); }
                    catch (SecurityException) { AddSkipped(skipped, "remembered boost status"); }
                }
                // Any refused setting, including a refused status delete, makes the result a
                // failure; Partial tells the caller whether at least one value did come back.
                if (skipped.Count > 0)
                    return new BoostResult
                    {
                        Success = false,
                        Partial = restored > 0,
                        ChangedSettings = restored,
                        SkippedSettings = skipped.Count,
                        Message = restored.ToString() + " saved settings were restored, but Windows protected " + skipped.Count.ToString() + " setting" + (skipped.Count == 1 ? string.Empty : "s") + ": " + string.Join(", ", skipped.ToArray()) + ". The current boost status remains active."
                    };
                // Reaching here means nothing was skipped, so success depends only on whether at
                // least one backup entry existed.
                return new BoostResult { Success = restored > 0, ChangedSettings = restored, Message = restored > 0 ? "Your saved Windows visual, Start menu and taskbar settings have been restored." : "No restorable Windows settings were found." };
            }
            catch (Exception ex)
            {
                return new BoostResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Scores how far the current settings are from the boosted ones and suggests a boost only
        /// when the score reaches 3; any exception gives false.
        /// </summary>
        public static bool NeedsOptimizationSuggestion()
        {
            try
            {
                // A boost recorded less than 30 days ago always suppresses the suggestion,
                // whatever the other values are.
                using (RegistryKey state = Registry.CurrentUser.OpenSubKey("Software\\raldaLia Clouds\\PC Booster Pro"))
                {
                    string value = state == null ? null : Convert.ToString(state.GetValue("LastBoostUtc"));
                    DateTime applied;
                    // A missing or unparsable timestamp fails TryParse, so the check falls through
                    // to the scoring below.
                    if (DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out applied) && DateTime.UtcNow - applied < TimeSpan.FromDays(30)) return false;
                }

                int missing = 0;
                using (RegistryKey visual = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects"))
                {
                    // A missing key or value counts as 1, the same as the default case.
                    int effects = visual == null ? 1 : Convert.ToInt32(visual.GetValue("VisualFXSetting", 1));
                    // A value of 2 means the stricter effects setting is already active, so no
                    // suggestion is made.
                    if (effects == 2) return false;
                    // Values 1 and 0 add 2 points, any other value such as 3 adds none; for
                    // example, an absent VisualFXSetting (2 points) plus TaskbarAnimations still 1
                    // (1 point) already reaches 3.
                    if (effects == 1 || effects == 0) missing += 2;
                }
                using (RegistryKey advanced = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced"))
                {
                    // An absent key or value is scored as if the animation or shadow were still
                    // on.
                    if (advanced == null || Convert.ToInt32(advanced.GetValue("TaskbarAnimations", 1)) != 0) missing++;
                    if (advanced == null || Convert.ToInt32(advanced.GetValue("ListviewShadow", 1)) != 0) missing++;
                }
                using (RegistryKey desktop = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop"))
                {
                    int delay;
                    // The default "400" scores a point, as does any delay above 200 or a value
                    // that is not an integer; the 80 written by Apply does not.
                    if (desktop == null || !int.TryParse(Convert.ToString(desktop.GetValue("MenuShowDelay", "400")), out delay) || delay > 200) missing++;
                }
                // The highest possible score is 5: 2 for the effects mode and 1 each for the other
                // three checks.
                return missing >= 3;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reports the profile and time from the last Apply that was not followed by a full
        /// Restore; the out values are defaults whenever it returns false.
        /// </summary>
        public static bool TryGetCurrentProfile(out BoostProfile profile, out DateTime appliedUtc)
        {
            // Assigned first because out parameters must be set on every path, including the early
            // returns and the catch.
            profile = BoostProfile.Medium;
            appliedUtc = DateTime.MinValue;
            try
            {
                using (RegistryKey state = Registry.CurrentUser.OpenSubKey("Software\\raldaLia Clouds\\PC Booster Pro"))
                {
                    if (state == null) return false;
                    string value = Convert.ToString(state.GetValue("LastBoostProfile"));
                    BoostProfile parsedProfile;
                    // Parsing ignores case; an absent value becomes an empty string through
                    // Convert.ToString and fails here.
                    if (!Enum.TryParse(value, true, out parsedProfile)) return false;
                    profile = parsedProfile;
                    // The result is ignored: a missing or bad timestamp leaves appliedUtc at
                    // DateTime.MinValue while the method still returns true.
                    DateTime.TryParse(Convert.ToString(state.GetValue("LastBoostUtc")), null, DateTimeStyles.RoundtripKind, out appliedUtc);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Records the original value of every setting Apply may write, but only the first time
        /// each one is seen, and returns the identities whose originals are now held in the backup.
        /// </summary>
        private static HashSet<string> SaveBackupOnce()
        {
            // Case-insensitive so that identities built by PreferenceId in TrySetDword and
            // TrySetString match no matter how a path is cased.
            HashSet<string> restorable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey backup = Registry.CurrentUser.CreateSubKey("Software\\raldaLia Clouds\\PC Booster Pro\\VisualEffectsBackup"))
                {
                    // If the subkey cannot be created or opened, an empty set comes back, and
                    // Apply then skips every registry write.
                    if (backup == null) return restorable;
                    bool shellCaptured = true;
                    // A setting that already has a backup entry keeps its first recorded value, so
                    // running Apply twice does not overwrite the original with a boosted value.
                    foreach (ShellPreference preference in ShellPreferences)
                    {
                        if (EnsureBackupValue(backup, preference.Path, preference.Name)) restorable.Add(PreferenceId(preference.Path, preference.Name));
                        else shellCaptured = false;
                    }
                    // The marker is written once, only after every shell preference has a backup
                    // entry; nothing shown in this file reads it back.
                    if (shellCaptured && Convert.ToInt32(backup.GetValue("ShellPreferencesCaptured", 0)) != 1)
                    {
                        backup.SetValue("ShellPreferencesCaptured", 1, RegistryValueKind.DWord);
                        backup.SetValue("ShellPreferencesCapturedUtc", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                    }

                    // Every path and name that Apply writes outside ShellPreferences must appear
                    // in this table, or TrySetDword and TrySetString will skip it; Restore must
                    // list the same pairs to put them back.
                    string[,] values = new string[,] {
                        {"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects", "VisualFXSetting"},
                        {"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "IconsOnly"},
                        {"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ListviewAlphaSelect"},
                        {"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ListviewShadow"},
                        {"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarAnimations"},
                        {"Software\\Microsoft\\Windows\\DWM", "EnableAeroPeek"},
                        {"Control Panel\\Desktop", "DragFullWindows"},
                        {"Control Panel\\Desktop", "MenuShowDelay"},
                        {"Control Panel\\Desktop\\WindowMetrics", "MinAnimate"},
                        {"Control Panel\\Desktop", "FontSmoothing"},
                        {"Control Panel\\Desktop", "FontSmoothingType"},
                        {"Control Panel\\Desktop", "UserPreferencesMask"}
                    };
                    // Same pattern as the shell loop: the Captured marker is set only when all
                    // twelve entries have backups.
                    bool captured = true;
                    for (int i = 0; i < values.GetLength(0); i++)
                    {
                        string path = values[i, 0]; string name = values[i, 1];
                        if (EnsureBackupValue(backup, path, name)) restorable.Add(PreferenceId(path, name));
                        else captured = false;
                    }
                    if (captured && Convert.ToInt32(backup.GetValue("Captured", 0)) != 1)
                    {
                        backup.SetValue("Captured", 1, RegistryValueKind.DWord);
                        backup.SetValue("CapturedUtc", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                    }
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (IOException) { }
            // A permission or IO failure partway through still returns the identities collected so
            // far, so Apply can write the settings that were backed up.
            return restorable;
        }

        /// <summary>
        /// Returns true only when a backup entry exists, either from an earlier call or from a copy
        /// made now; a refused copy gives false and the setting stays unwritten.
        /// </summary>
        private static bool EnsureBackupValue(RegistryKey backup, string path, string name)
        {
            // Skipping the copy when a backup already exists is what keeps the first captured
            // original.
            if (HasBackupValue(backup, path, name)) return true;
            try
            {
                BackupValue(backup, path, name);
                // Checks again after copying so that the result reflects what the backup key
                // actually holds.
                return HasBackupValue(backup, path, name);
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (SecurityException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// A backup counts as present when either the "__missing" marker is 1 or a stored value
        /// exists under the backup name.
        /// </summary>
        private static bool HasBackupValue(RegistryKey backup, string path, string name)
        {
            string backupName = BackupName(path, name);
            // DoNotExpandEnvironmentNames reads expandable strings raw, the same way BackupValue
            // stored them.
            return Convert.ToInt32(backup.GetValue(backupName + "__missing", 0)) == 1 || backup.GetValue(backupName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) != null;
        }
        /// <summary>
        /// Identity used in the restorable set; unlike BackupName it keeps the backslashes.
        /// </summary>
        private static string PreferenceId(string path, string name) { return path + "|" + name; }

        /// <summary>
        /// Backslashes are replaced so the name works as a single value name; for example, "Control
        /// Panel\\Desktop" and "MenuShowDelay" give "Control Panel_Desktop|MenuShowDelay".
        /// </summary>
        private static string BackupName(string path, string name)
        {
            return (path + "|" + name).Replace("\\", "_");
        }

        /// <summary>
        /// Stores one original value under three related names: the value itself, a "__kind" value
        /// holding its registry type, and a "__missing" marker when it did not exist.
        /// </summary>
        private static void BackupValue(RegistryKey backup, string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                string backupName = BackupName(path, name);
                // An absent key or value is treated the same way: both become a missing-marker
                // backup.
                object value = key == null ? null : key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // The stale value and kind are removed so HasBackupValue and RestoreValue see only
                // the marker, and Restore then deletes the setting instead of writing a value.
                if (value == null)
                {
                    backup.DeleteValue(backupName, false);
                    backup.DeleteValue(backupName + "__kind", false);
                    backup.SetValue(backupName + "__missing", 1, RegistryValueKind.DWord);
                }
                else
                {
                    // The original kind is kept so a DWORD is restored as a DWORD and a string as
                    // a string, even though Apply writes some settings with a fixed kind.
                    RegistryValueKind kind = key.GetValueKind(name);
                    backup.DeleteValue(backupName + "__missing", false);
                    // The marker is deleted first so an entry that was once missing and now has a
                    // value is not restored as missing.
                    backup.SetValue(backupName, value, kind);
                    backup.SetValue(backupName + "__kind", (int)kind, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>Non-mutating check of the Boost shell-preference configuration.</summary>
        public static bool SelfTest()
        {
            // Case-insensitive so two entries that differ only by case count as duplicates.
            HashSet<string> identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ShellPreference preference in ShellPreferences)
            {
                // Any blank path or name, or a repeated path and name pair, fails the test at
                // once.
                if (string.IsNullOrWhiteSpace(preference.Path) || string.IsNullOrWhiteSpace(preference.Name) || !identities.Add(preference.Path + "|" + preference.Name)) return false;
            }
            // Requires exactly 15 entries and checks thirteen of them by path, name and boost
            // value through HasShellPreference.
            return ShellPreferences.Length == 15 && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Search", "SearchboxTaskbarMode", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ShowTaskViewButton", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarDa", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Feeds", "ShellFeedsTaskbarViewMode", 2)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowPinnedSection", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowRecentSection", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowAllAppsSection", 1)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "ShowAllPinsList", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Start", "AllAppsViewMode", 2)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_NotifyNewApps", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_TrackDocs", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_TrackProgs", 0)
                && HasShellPreference("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_IrisRecommendations", 0);
        }
        /// <summary>
        /// Linear search of ShellPreferences that matches path and name ignoring case and the value
        /// exactly.
        /// </summary>
        private static bool HasShellPreference(string path, string name, int value)
        {
            foreach (ShellPreference preference in ShellPreferences)
                if (string.Equals(preference.Path, path, StringComparison.OrdinalIgnoreCase) && string.Equals(preference.Name, name, StringComparison.OrdinalIgnoreCase) && preference.BoostValue == value) return true;
            return false;
        }

        /// <summary>
        /// Writes one saved value back, or deletes the setting when the backup records that it was
        /// originally absent.
        /// </summary>
        private static void RestoreValue(RegistryKey backup, string path, string name)
        {
            string backupName = BackupName(path, name);
            // CreateSubKey opens the key for writing and creates it if it no longer exists, so a
            // missing original key does not stop the restore.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                // The missing marker takes precedence over any stored value; deleting tolerates a
                // value that is already gone.
                if (Convert.ToInt32(backup.GetValue(backupName + "__missing", 0)) == 1)
                {
                    key.DeleteValue(name, false);
                    return;
                }
                object value = backup.GetValue(backupName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // No stored value and no marker means there is nothing to write, so the key is
                // left as it is.
                if (value == null) return;
                // An absent "__kind" falls back to String.
                RegistryValueKind kind = (RegistryValueKind)Convert.ToInt32(backup.GetValue(backupName + "__kind", (int)RegistryValueKind.String));
                key.SetValue(name, value, kind);
            }
        }

        /// <summary>
        /// Restores only entries that HasBackupValue finds; only a completed restore adds to
        /// restored, and a refusal adds the setting's label to skipped.
        /// </summary>
        private static void TryRestoreValue(RegistryKey backup, string path, string name, List<string> skipped, ref int restored)
        {
            // Settings that were never backed up are skipped silently and are not counted as
            // refused.
            if (!HasBackupValue(backup, path, name)) return;
            try
            {
                RestoreValue(backup, path, name);
                restored++;
            }
            catch (UnauthorizedAccessException) { AddSkipped(skipped, FriendlySettingName(name)); }
            catch (SecurityException) { AddSkipped(skipped, FriendlySettingName(name)); }
            catch (IOException) { AddSkipped(skipped, FriendlySettingName(name)); }
        }

        /// <summary>
        /// Passes the on or off state as the pointer argument itself, with 0 in the uiParam slot;
        /// the API's return value is ignored.
        /// </summary>
        private static void SetBooleanEffect(uint action, bool enabled)
        {
            SystemParametersInfo(action, 0, enabled ? new IntPtr(1) : IntPtr.Zero, UpdateIniFile | SendChange);
        }

        /// <summary>
        /// Creates the key path if needed; the helpers below catch the exceptions this can throw.
        /// </summary>
        private static void SetDword(string path, string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Same as SetDword but writes a REG_SZ string value.
        /// </summary>
        private static void SetString(string path, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Writes only settings whose original is in the backup; a missing backup or a refused
        /// write both add one skipped label, and only a completed write adds to changed.
        /// </summary>
        private static void TrySetDword(HashSet<string> restorable, string path, string name, int value, List<string> skipped, ref int changed)
        {
            // The identity here must be built exactly as in SaveBackupOnce, or every setting is
            // treated as unbacked.
            if (!restorable.Contains(PreferenceId(path, name))) { AddSkipped(skipped, FriendlySettingName(name)); return; }
            try { SetDword(path, name, value); changed++; }
            catch (UnauthorizedAccessException) { AddSkipped(skipped, FriendlySettingName(name)); }
            catch (SecurityException) { AddSkipped(skipped, FriendlySettingName(name)); }
            catch (IOException) { AddSkipped(skipped, FriendlySettingName(name)); }
        }
        /// <summary>
        /// Same rules as TrySetDword, for string values.
        /// </summary>
        private static void TrySetString(HashSet<string> restorable, string path, string name, string value, List<string> skipped, ref int changed)
        {
            if (!restorable.Contains(PreferenceId(path, name))) { AddSkipped(skipped, FriendlySettingName(name)); return; }
            try { SetString(path, name, value); changed++; }
            catch (UnauthorizedAccessException) { AddSkipped(skipped, FriendlySettingName(name)); }
            catch (SecurityException) { AddSkipped(skipped, FriendlySettingName(name)); }
            catch (IOException) { AddSkipped(skipped, FriendlySettingName(name)); }
        }

        /// <summary>
        /// Keeps labels unique, so two settings that share a label produce a single skipped entry.
        /// </summary>
        private static void AddSkipped(List<string> skipped, string name) { if (!skipped.Contains(name)) skipped.Add(name); }

        /// <summary>
        /// Turns a registry value name into a label for result messages; names without a case come
        /// back as they are.
        /// </summary>
        private static string FriendlySettingName(string name)
        {
            switch (name)
            {
                case "SearchboxTaskbarMode": return "taskbar Search";
                case "ShowTaskViewButton": return "Task View";
                case "TaskbarDa": return "Widgets";
                case "ShellFeedsTaskbarViewMode": return "News and interests";
                case "ShowPinnedSection": return "Start Pinned section";
                case "ShowRecentSection": return "Start Recent section";
                case "ShowAllAppsSection": return "Start All-apps section";
                case "ShowAllPinsList": return "Start pinned-list expansion";
                case "AllAppsViewMode": return "Start All-apps List view";
                case "Start_NotifyNewApps": return "recently added apps";
                case "Start_TrackDocs": return "recent files and Jump Lists";
                case "Start_TrackProgs": return "most-used apps";
                case "Start_IrisRecommendations": return "Start recommendations";
                case "Start_AccountNotifications": return "Start account notices";
                case "SystemPaneSuggestionsEnabled": return "Start suggestions";
                case "VisualFXSetting": return "visual-effects mode";
                case "IconsOnly": return "image thumbnails";
                // Both font values share one label, so if both fail AddSkipped records a single
                // "font smoothing" entry and the skipped count is 1.
                case "FontSmoothing": case "FontSmoothingType": return "font smoothing";
                default: return name;
            }
        }
        /// <summary>
        /// Immutable description of one Start or taskbar registry value under HKCU.
        /// </summary>
        private sealed class ShellPreference
        {
            public string Path { get; private set; }
            public string Name { get; private set; }
            /// <summary>
            /// The DWORD that Apply writes for this value, whatever the chosen profile.
            /// </summary>
            public int BoostValue { get; private set; }
            public ShellPreference(string path, string name, int boostValue) { Path = path; Name = name; BoostValue = boostValue; }
        }
    }
}
