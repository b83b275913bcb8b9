/*
 * Applies the High boost profile and then restores it, checking both the per-user registry values
 * and the settings file that USER32_STUB_STATE points to. The test records which registry trees
 * existed beforehand and seeds MenuShowDelay with a known value. Restore can then be checked
 * against that value, and the finally block removes only what the run added.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class BoostServiceTests
    {
        private const string AdvancedKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced";

        [Fact]
        public void HighBoostSetsRegistryAndSystemParametersThenRestorePutsValuesBack()
        {
            string scratch = Stubs.NewScratch();
            string state = Path.Combine(scratch, "user32-state");
            // Each line of this file holds one setting and the value it was given, and the
            // assertions below read the lines back.
            Environment.SetEnvironmentVariable("USER32_STUB_STATE", state);
            // Only trees that did not exist before the test are deleted afterwards; a product key
            // that already existed loses only its VisualEffectsBackup subkey.
            bool windowsExisted = KeyExists("Software\\Microsoft\\Windows"), panelExisted = KeyExists("Control Panel"), productExisted = KeyExists("Software\\raldaLia Clouds\\PC Booster Pro");
            using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey("Control Panel\\Desktop")) desktop.SetValue("MenuShowDelay", "400");
            try
            {
                BoostResult applied = BoostService.Apply(BoostProfile.High);
                Assert.True(applied.Success, applied.Message);
                Assert.False(applied.Partial);
                // The 14 in the sum matches the 14 lines the state file holds after the apply.
                Assert.Equal(26 + 14, applied.ChangedSettings);
                Assert.Equal("80", Read("Control Panel\\Desktop", "MenuShowDelay"));
                Assert.Equal(1, Read(AdvancedKey, "IconsOnly"));
                Assert.Equal(0, Read(AdvancedKey, "Start_TrackDocs"));
                // Twelve effects, the animation and font smoothing, all off; High sets no smoothing type.
                string[] stored = File.ReadAllLines(state);
                Assert.Equal(14, stored.Length);
                Assert.All(stored, line => Assert.EndsWith(" 0", line));
                Assert.Contains("0x0049 0", stored);

                // Restore must bring MenuShowDelay back to the seeded "400" and remove the two
                // Advanced values, which the test never set beforehand.
                BoostResult restored = BoostService.Restore();
                Assert.True(restored.Success, restored.Message);
                Assert.Equal("400", Read("Control Panel\\Desktop", "MenuShowDelay"));
                Assert.Null(Read(AdvancedKey, "IconsOnly"));
                Assert.Null(Read(AdvancedKey, "Start_TrackDocs"));
                BoostProfile profile; DateTime when;
                // After a restore, no current profile is reported.
                Assert.False(BoostService.TryGetCurrentProfile(out profile, out when));
            }
            finally
            {
                if (!windowsExisted) Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows", false);
                if (!panelExisted) Registry.CurrentUser.DeleteSubKeyTree("Control Panel", false);
                if (!productExisted) Registry.CurrentUser.DeleteSubKeyTree("Software\\raldaLia Clouds\\PC Booster Pro", false);
                else Registry.CurrentUser.DeleteSubKeyTree("Software\\raldaLia Clouds\\PC Booster Pro\\VisualEffectsBackup", false);
            }
        }

        private static bool KeyExists(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) return key != null;
        }

        private static object Read(string path, string name)
        {
            // Yields null both for a missing key and for a missing value, so Assert.Null covers
            // either case.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) return key == null ? null : key.GetValue(name);
        }
    }
}
