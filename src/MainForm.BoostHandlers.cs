/*
 * Applies and restores the PC boost profiles from the boost page, and adds a few small controls.
 * ApplyBoostButton_Click asks the user to confirm and locks the three profile buttons. It then
 * runs the elevated Ultra service step on a background task: applying it for Ultra, or undoing
 * leftover service changes for other profiles. Only after that does BoostService apply the visual
 * and Start/taskbar settings. RestoreButton_Click reverses the same order, restoring services
 * first and then BoostService settings. A finally block gives the buttons back in both handlers,
 * and the outcome is then reported in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, so this matches the Win32 POINT
        /// layout of two 32-bit integers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMonitorInfo
        {
            /// <summary>
            /// Win32 requires this size field to hold the structure's byte size before the
            /// structure is passed to GetMonitorInfo.
            /// </summary>
            public int Size;
            public NativeRect Monitor;
            public NativeRect Work;
            public uint Flags;
        }

        /// <summary>
        /// Mirrors the Win32 MINMAXINFO layout, whose fields must stay in this order to line up
        /// with the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMinMaxInfo
        {
            public NativePoint Reserved;
            public NativePoint MaxSize;
            public NativePoint MaxPosition;
            public NativePoint MinTrackSize;
            public NativePoint MaxTrackSize;
        }

        private async void ApplyBoostButton_Click(BoostProfile profile)
        {
            // Any profile other than Medium or High falls through to the Ultra wording, and the
            // dialog colour and note below use the same fallback.
            string confirmation = profile == BoostProfile.Medium
                ? "Medium Boost disables Windows animations and decorative effects. On supported Windows builds, it hides the native Start Pinned and Recent sections, shows All apps in List view, and preserves the pins themselves. It also turns off recently added apps, recommended/recent files, tips, most-used apps and account notices; and hides taskbar Search, Task View and Widgets/News. Start search remains available. Image thumbnails and smooth font edges stay enabled."
                : profile == BoostProfile.High
                    ? "High Boost includes the Medium Start/taskbar cleanup and disables all Windows visual-effect options, including image thumbnails and font smoothing."
                    : "Ultra Boost includes the Medium Start/taskbar cleanup, applies High Boost and stops a conservative allowlist of optional telemetry, maps, fax, retail demo, remote registry, legacy media-sharing, phone, wallet, geolocation and Xbox services. It never disables the Windows Search service or changes Windows Update, networking, audio, printing or security services. Windows administrator approval is required.";

            // In preview mode the short-circuit returns before any dialog is shown, so nothing is
            // applied.
            if (_previewMode || !ConfirmDialog.Confirm(this, "Boost PC Speed", "Apply " + profile + " Boost?",
                    confirmation + "\n\nSome applications may need to be reopened before every change is visible. You remain in control and are responsible for choosing this Windows preference change.",
                    "Apply boost", profile == BoostProfile.Medium ? Theme.Cyan : profile == BoostProfile.Ultra ? Color.FromArgb(230, 151, 35) : Theme.Primary,
                    profile == BoostProfile.Ultra ? "Original visual, Start/taskbar and optional-service settings are saved first" : "Your original visual and Start/taskbar settings are saved first"))
            {
                return;
            }

            Control page;
            // Maps the profile to the control name of its button on the boost page, again treating
            // anything but Medium or High as Ultra.
            string actionName = profile == BoostProfile.Medium ? "BoostMediumAction" : profile == BoostProfile.High ? "BoostHighAction" : "BoostUltraAction";
            // A missing boost page ends the handler before any button or cursor state has changed,
            // so there is nothing to undo.
            if (!_pages.TryGetValue("boost", out page))
            {
                return;
            }

            Control[] found = page.Controls.Find(actionName, true);
            // The clicked button is used only when exactly one control has that name and it is a
            // Button; otherwise it stays null and the text swap is skipped.
            Button button = found.Length == 1 ? found[0] as Button : null;
            string originalText = button == null ? string.Empty : button.Text;
            if (button != null)
            {
                button.Enabled = false;
                button.Text = "Applying boost…";
            }
            // Disables the other profile buttons so a second profile cannot start while this one
            // is awaiting background work; the clicked button was already disabled above.
            foreach (string name in new[] { "BoostMediumAction", "BoostHighAction", "BoostUltraAction" })
            {
                Control[] choices = page.Controls.Find(name, true);
                if (choices.Length == 1 && !object.ReferenceEquals(choices[0], button))
                {
                    choices[0].Enabled = false;
                }
            }

            Cursor = Cursors.WaitCursor;
            BoostResult result = null;
            UltraBoostResult ultraResult = null;
            try
            {
                // For Ultra, the elevated service changes run first, and a failure returns before
                // any visual settings are touched. The finally block still unlocks the buttons.
                if (profile == BoostProfile.Ultra)
                {
                    ultraResult = await Task.Run(() => UltraBoostService.ApplyElevated());
                    if (!ultraResult.Success)
                    {
                        ShowCompletion("Ultra Boost not applied", ultraResult.Message, CompletionKind.Information);
                        return;
                    }
                }
                else if (UltraBoostService.ChangesActive)
                {
                    // Medium and High must not stack on Ultra's service changes, so those changes
                    // are reverted first; if that fails, the profile change is abandoned.
                    ultraResult = await Task.Run(() => UltraBoostService.RestoreElevated());
                    if (!ultraResult.Success)
                    {
                        ShowError("The previous Ultra Boost service settings must be restored before changing profile.\n\n" + ultraResult.Message);
                        return;
                    }
                }

                // BoostService runs on a worker thread so the UI stays responsive; the await
                // resumes on the UI thread before any control is touched.
                result = await Task.Run(() => BoostService.Apply(profile));
                // If the visual step fails after Ultra services were changed, the services are
                // reverted so the two halves stay consistent. The outcome of this restore is not
                // checked.
                if (!result.Success && profile == BoostProfile.Ultra && UltraBoostService.ChangesActive)
                {
                    await Task.Run(() => UltraBoostService.RestoreElevated());
                }
            }
            finally
            {
                Cursor = Cursors.Default;
                // IsDisposed is checked because the form can be closed while the background work
                // is awaited.
                if (button != null && !button.IsDisposed)
                {
                    button.Text = originalText;
                    button.Enabled = true;
                }
                // Re-enables all three profile buttons by name, including the clicked one when it
                // was found again.
                foreach (string name in new[] { "BoostMediumAction", "BoostHighAction", "BoostUltraAction" })
                {
                    Control[] choices = page.Controls.Find(name, true);
                    if (choices.Length == 1 && !choices[0].IsDisposed)
                    {
                        choices[0].Enabled = true;
                    }
                }
            }

            if (result != null && result.Success)
            {
                // A successful or partial result both record the new profile with the current UTC
                // time before the message is shown.
                UpdateBoostDisplay(profile, DateTime.UtcNow);
                // A partial result ends here with an information dialog that carries the service's
                // own message instead of the fixed success text.
                if (result.Partial)
                {
                    ShowCompletion("Boost applied with protected settings", result.Message, CompletionKind.Information);
                    return;
                }
                // Only Ultra builds its text from the results, joining the BoostService message
                // with the Ultra service message when there is one.
                string completion = profile == BoostProfile.Medium
                    ? "Medium mode is active: Start hides Pinned and Recent and shows All apps in List view where supported; the existing pins remain saved. Recent, most-used and recommended items plus taskbar Search, Widgets/News and Task View are off, while Start search remains available. Thumbnails and smooth font edges remain on."
                    : profile == BoostProfile.High
                        ? "Maximum visual-performance settings and the quiet Start/taskbar profile are active. Your previous settings remain restorable."
                        : result.Message + " " + (ultraResult == null ? string.Empty : ultraResult.Message);
                ShowCompletion("Boost successful", completion);
            }
            else if (result != null)
            {
                ShowError("The boost could not be completed.\n\n" + result.Message);
            }
        }


        private async void RestoreButton_Click()
        {
            if (_previewMode)
            {
                return;
            }

            // Searches the whole content host rather than only the boost page, and again uses the
            // match only if there is exactly one Button.
            Control[] foundRestore = _contentHost.Controls.Find("BoostRestoreAction", true);
            Button button = foundRestore.Length == 1 ? foundRestore[0] as Button : null;
            string originalText = button == null ? string.Empty : button.Text;
            if (button != null)
            {
                button.Enabled = false;
                button.Text = "Restoring settings…";
            }

            BoostResult result = null;
            UltraBoostResult ultraResult = null;
            try
            {
                // Service settings are restored before the visual settings; a failure stops the
                // handler, leaving the visual and Start/taskbar settings unchanged.
                if (UltraBoostService.ChangesActive)
                {
                    ultraResult = await Task.Run(() => UltraBoostService.RestoreElevated());
                    if (!ultraResult.Success)
                    {
                        ShowError("Ultra Boost service settings could not be restored.\n\n" + ultraResult.Message);
                        return;
                    }
                }
                result = await Task.Run(() => BoostService.Restore());
            }
            finally
            {
                if (button != null && !button.IsDisposed)
                {
                    button.Text = originalText;
                    button.Enabled = true;
                }
            }

            if (result != null && result.Success)
            {
                // Passing null and DateTime.MinValue clears the recorded profile and time from the
                // display.
                UpdateBoostDisplay(null, DateTime.MinValue);
                // The wording mentions optional services only when a service restore actually ran
                // in this call.
                ShowCompletion("Settings restored", ultraResult == null
                    ? "Your saved Windows visual, Start menu and taskbar preferences are active again."
                    : "Your saved Windows visual, Start menu, taskbar and optional-service settings are active again.");
            }
            else if (result != null)
            {
                // A failed restore is reported with an information icon rather than through
                // ShowError.
                MessageBox.Show(result.Message, "Restore settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    // Explicit compatibility with TextBox.PlaceholderText, which .NET Framework 4.8 lacks.
    internal static class TextBoxCompatibility
    {
        /// <summary>
        /// Only AccessibleDescription is set, so accessibility tools can read the hint, but no
        /// placeholder text is drawn in the empty box.
        /// </summary>
        public static void PlaceholderTextCompat(this TextBox box, string value)
        {
            box.AccessibleDescription = value;
        }
    }
    internal sealed class OneClickActionButton : Button
    {
        internal Action InactiveMouseAction { get; set; }

        /// <summary>
        /// 0x0021 is WM_MOUSEACTIVATE. When an action is attached, the result 4
        /// (MA_NOACTIVATEANDEAT) tells Windows not to activate the window and to discard the click.
        /// The action runs in its place, so one click works even while the window is inactive.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0021 && InactiveMouseAction != null)
            {
                message.Result = new IntPtr(4);
                InactiveMouseAction();
                return;
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Builds a button, sends it the message directly and checks that the action ran exactly
        /// once and that the result was set to 4.
        /// </summary>
        internal static bool SelfTest()
        {
            using (OneClickActionButton button = new OneClickActionButton())
            {
                int actionCount = 0;
                button.InactiveMouseAction = () => actionCount++;
                // Creates the native handle that the test message is addressed to.
                button.CreateControl();
                Message message = Message.Create(button.Handle, 0x0021, IntPtr.Zero, IntPtr.Zero);
                button.WndProc(ref message);
                return actionCount == 1 && message.Result == new IntPtr(4);
            }
        }
    }
    internal sealed class OrbGauge : Control
    {
        public int Score { get; set; }
        public string Mode { get; set; }
        public string UnitText { get; set; }

        public OrbGauge()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            // Double buffering stops the gauge flickering when it is repainted.
            DoubleBuffered = true;
            Score = 72;
            Mode = "Ready for a boost";
            UnitText = "BOOST READY";
            BackColor = Color.Transparent;
            ForeColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs eventargs)
        {
            base.OnPaint(eventargs);
            Graphics graphics = eventargs.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The ring is inset 23 pixels from the left and 18 from the top, and shrinks by 46 in
            // each dimension; for a 200 by 200 control it is a 154 by 154 circle at (23, 18).
            Rectangle bounds = new Rectangle(23, 18, Width - 46, Height - 46);
            using (Pen track = new Pen(Color.FromArgb(55, 255, 255, 255), 13))
            using (Pen progress = new Pen(Color.FromArgb(54, 222, 206), 13))
            {
                progress.StartCap = progress.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                graphics.DrawEllipse(track, bounds);
                // The arc starts at the top (-90 degrees) and sweeps clockwise in proportion to
                // Score; the default 72 gives 360 * 72 / 100 = 259.2 degrees.
                graphics.DrawArc(progress, bounds, -90, 360 * Score / 100F);
            }

            // Fonts and brushes are created and disposed on each paint instead of being kept as
            // fields.
            using (Font font = new Font("Segoe UI Semibold", 34))
            using (Font unit = new Font("Segoe UI Semibold", 9))
            using (SolidBrush brush = new SolidBrush(Color.White))
            using (SolidBrush subtext = new SolidBrush(Color.FromArgb(190, 215, 235)))
            {
                string value = Score.ToString();
                SizeF valueSize = graphics.MeasureString(value, font);
                // Each text line is centred horizontally by measuring it, with fixed vertical
                // offsets of 63 and 119. The mode line is placed 24 pixels above the bottom edge.
                graphics.DrawString(value, font, brush, (Width - valueSize.Width) / 2, 63);
                SizeF unitSize = graphics.MeasureString(UnitText, unit);
                graphics.DrawString(UnitText, unit, subtext, (Width - unitSize.Width) / 2, 119);

                SizeF modeSize = graphics.MeasureString(Mode, Theme.UiSmall);
                graphics.DrawString(Mode, Theme.UiSmall, subtext, (Width - modeSize.Width) / 2, Height - 24);
            }
        }
    }
}
