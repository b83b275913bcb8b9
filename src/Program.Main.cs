using System;
using System.Globalization;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Entry point. With no arguments it shows the window; the worker arguments are the ones this
    /// program passes to itself when it relaunches for a protected step, and write their result to
    /// the temporary file that the parent reads back. "--run-automation ID" is what a scheduled
    /// automation task starts: it runs that profile with no window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : String.Empty;
            if (mode == "--deep-analyze" || mode == "--deep-cleanup")
            {
                if (args.Length < 2) return 2;
                DeepCleanupResult result;
                try { result = mode == "--deep-analyze" ? WindowsDeepCleanupService.Analyze() : WindowsDeepCleanupService.ExecuteCleanup(); }
                catch (Exception ex) { result = new DeepCleanupResult { Message = ex.Message }; }
                WindowsDeepCleanupService.WriteResult(args[1], result);
                return result.Success ? 0 : 1;
            }
            if (mode == "--install-driver")
            {
                if (args.Length < 4) return 2;
                int revision;
                Int32.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out revision);
                DriverInstallResult result;
                try { result = DriverUpdateService.InstallMicrosoftCatalogDriver(args[1], revision, null); }
                catch (Exception ex) { result = new DriverInstallResult { Message = ex.Message }; }
                DriverUpdateService.WriteWorkerResult(args[3], result);
                return result.Success ? 0 : 1;
            }
            if (mode == "--ultra-apply" || mode == "--ultra-restore")
            {
                if (args.Length < 2) return 2;
                UltraBoostResult result;
                try { result = mode == "--ultra-apply" ? UltraBoostService.Apply() : UltraBoostService.Restore(); }
                catch (Exception ex) { result = new UltraBoostResult { Message = ex.Message }; }
                UltraBoostService.WriteResult(args[1], result);
                return result.Success ? 0 : 1;
            }
            if (mode == AutomationService.RunArgument)
            {
                if (args.Length < 2) return 2;
                AutomationProfile profile = AutomationService.LoadProfiles().Find(item => item.Id == args[1]);
                if (profile == null) return 2;
                return AutomationService.RunProfile(profile, System.Threading.CancellationToken.None, null).Success ? 0 : 1;
            }
            return 2;
        }
    }
}
