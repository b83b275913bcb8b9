/*
 * Starts the program in one of several modes chosen by the first argument. Each worker mode makes
 * one service call with no UI, turns any exception into a result carrying its message, and writes
 * that result to the file path given as an argument. A worker mode exits 0 on success, 1 on
 * failure and 2 when arguments are missing. The self-test and capture modes build a preview
 * MainForm to check layouts or save a screenshot. Any other launch prepares background care
 * defaults, runs SimpleStartRollbackService.RestoreIfPresent and enters the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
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
        /// <summary>
        /// WinForms needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // With no arguments the mode is empty and matches none of the branches below, so the
            // window starts.
            string mode = args.Length > 0 ? args[0] : String.Empty;
            if (mode == "--deep-analyze" || mode == "--deep-cleanup")
            {
                // Exit code 2 signals a missing argument; args[1] is the result file the parent
                // reads.
                if (args.Length < 2) return 2;
                DeepCleanupResult result;
                // An exception becomes a result holding only its message, so the parent still
                // reads an outcome from the result file.
                try { result = mode == "--deep-analyze" ? WindowsDeepCleanupService.Analyze() : WindowsDeepCleanupService.ExecuteCleanup(); }
                catch (Exception ex) { result = new DeepCleanupResult { Message = ex.Message }; }
                WindowsDeepCleanupService.WriteResult(args[1], result);
                return result.Success ? 0 : 1;
            }
            if (mode == "--install-driver")
            {
                if (args.Length < 4) return 2;
                int revision;
                // Parsing uses the invariant culture so the user's locale has no effect. A
                // revision that fails to parse stays 0, because TryParse sets its out value to 0
                // on failure.
                Int32.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out revision);
                DriverInstallResult result;
                // args[1] identifies the update and args[3] is the result file. No progress
                // callback is passed in worker mode.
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
            // Runs the profile with no cancellation and no progress callback. An unknown profile
            // ID exits with 2, the same code as a missing argument.
            if (mode == AutomationService.RunArgument)
            {
                if (args.Length < 2) return 2;
                AutomationProfile profile = AutomationService.LoadProfiles().Find(item => item.Id == args[1]);
                if (profile == null) return 2;
                return AutomationService.RunProfile(profile, System.Threading.CancellationToken.None, null).Success ? 0 : 1;
            }
            // The worker and automation modes have already returned by this point, so visual
            // styles are set up only for modes that show forms.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (mode == "--self-test") return RunSelfTest();
            if (mode == "--capture") return args.Length < 4 ? 2 : Capture(args[1], args[2], args[3]);
            // Only a window launch, normal or background, reaches these two calls; the self-test
            // and capture modes return before them.
            BackgroundCareService.EnsureDefaults();
            SimpleStartRollbackService.RestoreIfPresent();
            // The constructor flag is false here and true for the preview forms built by the
            // self-test and capture modes.
            MainForm form = new MainForm(false);
            // Started by the Run entry: the window stays in the tray until it is opened.
            if (mode == "--background") Application.Run();
            else Application.Run(form);
            return 0;
        }

        /// <summary>
        /// Runs every built-in check, the window's on a shown preview window, and prints one line
        /// each. Exits 1 when any check fails.
        /// </summary>
        private static int RunSelfTest()
        {
            // Each check returns null on success or an error text. The list order is the order in
            // which results are printed.
            List<KeyValuePair<string, Func<string>>> checks = new List<KeyValuePair<string, Func<string>>>();
            // Adapts a bool self-test to that shape: a false return becomes the error "returned
            // false".
            Action<string, Func<bool>> addSelfTest = delegate(string name, Func<bool> test) { checks.Add(new KeyValuePair<string, Func<string>>(name, delegate { return test() ? null : "returned false"; })); };
            addSelfTest("BackgroundCareService.SelfTest", BackgroundCareService.SelfTest);
            addSelfTest("BoostService.SelfTest", BoostService.SelfTest);
            addSelfTest("SimpleStartRollbackService.SelfTest", SimpleStartRollbackService.SelfTest);
            addSelfTest("StorageMapService.SelfTest", StorageMapService.SelfTest);
            addSelfTest("WindowsDeepCleanupService.SelfTest", WindowsDeepCleanupService.SelfTest);
            addSelfTest("OneClickActionButton.SelfTest", OneClickActionButton.SelfTest);
            int failures = 0;
            using (MainForm form = new MainForm(true))
            {
                // The form is shown and pending messages are processed, so layout has run before
                // the checks read control positions.
                form.Show();
                Application.DoEvents();
                foreach (string page in new[] { "boost", "care", "health", "clean", "registry", "automation", "reports", "storage", "apps", "startup", "files", "software", "updates", "support" })
                {
                    // Each foreach iteration has its own page variable, so every delegate checks
                    // the page it was created for.
                    checks.Add(new KeyValuePair<string, Func<string>>("ValidateActionLayout(" + page + ")", delegate { return form.ValidateActionLayout(page); }));
                }
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateNavigationLayout", form.ValidateNavigationLayout));
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateRegistryHealthControls", form.ValidateRegistryHealthControls));
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateHealthCardSpacing", form.ValidateHealthCardSpacing));
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateDriverIntegration", form.ValidateDriverIntegration));
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateBoostDiscoveryControls", form.ValidateBoostDiscoveryControls));
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateBackgroundCareControls", form.ValidateBackgroundCareControls));
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateCleanupResultPresentation", form.ValidateCleanupResultPresentation));
                // Review routing leaves its carried sample findings on the pages, so it runs last.
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateReviewRouting", form.ValidateReviewRouting));
                checks.Add(new KeyValuePair<string, Func<string>>("ValidateCompletionLayout", form.ValidateCompletionLayout));
                foreach (KeyValuePair<string, Func<string>> check in checks)
                {
                    string error;
                    // A check that throws counts as a failure, reported with the exception type
                    // and message, and the later checks still run.
                    try { error = check.Value(); }
                    catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
                    // Pending messages are processed after each check, so layout work it triggered
                    // settles before the next check.
                    Application.DoEvents();
                    if (error != null) failures++;
                    Console.WriteLine(error == null ? "PASS " + check.Key : "FAIL " + check.Key + ": " + error);
                }
            }
            // Exit code 1 if any check failed, however many failed.
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Opens the page whose sidebar key is given on a preview window, fills it through its
        /// Populate{name}ForCapture method and saves the window as a PNG.
        /// </summary>
        private static int Capture(string page, string name, string file)
        {
            using (MainForm form = new MainForm(true))
            {
                // GetMethod with only a name finds public methods. Example: the name "Storage"
                // needs a public PopulateStorageForCapture, and without it the program exits with
                // 2.
                MethodInfo populate = typeof(MainForm).GetMethod("Populate" + name + "ForCapture");
                if (populate == null)
                {
                    Console.Error.WriteLine("No capture named " + name + ".");
                    return 2;
                }
                // The order matters: show the form, open the page and let it lay out, fill it with
                // data, then repaint before copying.
                form.Show();
                form.ShowPage(page);
                Application.DoEvents();
                populate.Invoke(form, null);
                form.Refresh();
                Application.DoEvents();
                // The bitmap matches the form's outer size, and the copy reads the screen at the
                // form's location. The window therefore has to be visible and uncovered for the
                // PNG to show it.
                using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                {
                    // The screen copy, since Mono's DrawToBitmap paints only the form's background.
                    using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(form.Location, Point.Empty, form.Size);
                    // The PNG is written to the third capture argument, which may overwrite an
                    // existing file.
                    bitmap.Save(file, ImageFormat.Png);
                }
            }
            return 0;
        }
    }
}
