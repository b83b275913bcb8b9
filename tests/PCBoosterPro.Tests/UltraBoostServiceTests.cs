/*
 * Tests UltraBoostService against an sc stub that reads and rewrites a state file. Each line of
 * that file holds a service name, its run state and its start type. PrepareServices writes five
 * services, makes a scratch folder the current directory, and can optionally place the sc stub
 * there. Apply should stop and disable four services, leave WSearch alone, and mark the changes
 * active. Restore should put every line back as it was and clear that mark. Without the stub,
 * Apply should fail and mark nothing active.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class UltraBoostServiceTests
    {
        private static string PrepareServices(bool withSc)
        {
            string scratch = Stubs.NewScratch();
            string state = Path.Combine(scratch, "services");
            File.WriteAllLines(state, new[] {
                "DiagTrack running auto", "MapsBroker stopped delayed-auto", "Fax stopped demand", "XblGameSave running demand", "WSearch running delayed-auto"
            });
            // Without the stub copied into the current directory, service control counts as
            // unavailable, as the second test expects.
            if (withSc) File.Copy(Path.Combine(Stubs.Folder, "sc.exe"), Path.Combine(scratch, "sc.exe"));
            Environment.CurrentDirectory = scratch;
            // SC_STUB_STATE tells the stub which state file to read and rewrite.
            Environment.SetEnvironmentVariable("SC_STUB_STATE", state);
            return state;
        }

        [Fact]
        public void WorkerDisablesOnlyAllowlistedServicesAndRestoreBringsThemBack()
        {
            string state = PrepareServices(true);
            try
            {
                UltraBoostResult applied = UltraBoostService.ApplyElevated();
                Assert.True(applied.Success, applied.Message);
                Assert.Contains("4 optional services were stopped and disabled", applied.Message);
                Assert.Equal(new[] {
                    "DiagTrack stopped disabled", "MapsBroker stopped disabled", "Fax stopped disabled", "XblGameSave stopped disabled", "WSearch running delayed-auto"
                }, File.ReadAllLines(state));
                Assert.True(UltraBoostService.ChangesActive);

                UltraBoostResult restored = UltraBoostService.RestoreElevated();
                Assert.True(restored.Success, restored.Message);
                Assert.Equal(new[] {
                    "DiagTrack running auto", "MapsBroker stopped delayed-auto", "Fax stopped demand", "XblGameSave running demand", "WSearch running delayed-auto"
                }, File.ReadAllLines(state));
                Assert.False(UltraBoostService.ChangesActive);
            }
            finally
            {
                // The service backup key is removed even if an assertion fails, so no saved backup
                // carries over into the next test.
                Registry.CurrentUser.DeleteSubKeyTree("Software\\raldaLia Clouds\\PC Booster Pro\\UltraServicesBackup", false);
            }
        }

        [Fact]
        public void MissingServiceControlFailsWithoutSavingAnything()
        {
            PrepareServices(false);
            UltraBoostResult applied = UltraBoostService.ApplyElevated();
            Assert.False(applied.Success);
            Assert.Contains("unavailable", applied.Message);
            // A failed apply leaves nothing marked as changed.
            Assert.False(UltraBoostService.ChangesActive);
        }
    }
}
