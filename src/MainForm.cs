/*
 * Builds the borderless main window: a content host with a sidebar and top bar, and a completion
 * toast above them. Outside preview mode it also adds a tray icon and a timer that starts
 * background care scans. The _last* fields hold scan results and review lists shared by the page
 * builders and self-checks. The CancellationTokenSource fields let a running scan be stopped. A
 * user close only hides the window; ExitFromTray sets _exiting so the close goes through. With no
 * system frame, dragging and maximising are handled here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The window itself: its fields, the borderless frame, the tray icon and the background care
    /// timer.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// WM_GETMINMAXINFO, sent by Windows before the window is sized or maximised; handled in
        /// WndProc.
        /// </summary>
        private const int WmGetMinMaxInfo = 0x0024;

        private readonly bool _previewMode;
        private readonly Panel _contentHost;
        private readonly CompletionToast _completionToast;
        /// <summary>
        /// _pages caches built pages by key, so leaving a page and coming back reuses the same
        /// control instance.
        /// </summary>
        private readonly Dictionary<string, Control> _pages = new Dictionary<string, Control>();
        private readonly Dictionary<string, Button> _navigation = new Dictionary<string, Button>();
        private readonly Dictionary<string, Action> _reviewRefreshers = new Dictionary<string, Action>();
        private readonly NotifyIcon _notifyIcon;
        private readonly System.Windows.Forms.Timer _backgroundTimer;
        /// <summary>
        /// Key of the page now shown in the content host.
        /// </summary>
        private string _activePage;
        /// <summary>
        /// Page opened when the tray balloon is clicked.
        /// </summary>
        private string _suggestionPage;
        private Control _windowDragArea;
        private Label _backgroundBadge;
        private Button _windowCloseButton;
        private OrbGauge _boostGauge;
        private Label _boostStatus;
        /// <summary>
        /// Set only by ExitFromTray; it lets OnFormClosing pass the close on instead of hiding to
        /// the tray.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Screen positions taken at mouse-down; each move offsets the window by the cursor's
        /// travel since then.
        /// </summary>
        private Point _dragCursorStart;
        private Point _dragWindowStart;
        private bool _dragging;

        private bool _backgroundScanRunning;
        private CancellationTokenSource _backgroundScanCancellation;
        private BackgroundCareResult _lastBackgroundResult;
        private JunkScanResult _lastJunkScan;
        private DeepCleanupResult _lastDeepCleanupScan;
        private bool _deepCleanupSelected;
        private bool _cleanupOperationRunning;
        private CancellationTokenSource _cleanupScanCancellation;
        private RegistryScanResult _lastRegistryScan;
        private bool _registryOperationRunning;
        private CancellationTokenSource _registryScanCancellation;
        private List<SoftwareUpdateInfo> _lastSoftwareReview;
        private List<DriverUpdateInfo> _lastDriverReview;
        private List<DeviceDriverState> _lastDeviceReview;
        private StorageScanResult _lastStorageScan;
        private CancellationTokenSource _storageScanCancellation;

        /// <summary>
        /// In preview mode nothing on the PC is changed: no tray icon, no background timer, and
        /// closing the window ends the program.
        /// </summary>
        public MainForm(bool previewMode)
        {
            _previewMode = previewMode;
            Text = AppInfo.ProductName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 840);
            MinimumSize = new Size(1100, 700);
            BackColor = Theme.Canvas;
            Font = Theme.Ui;
            DoubleBuffered = true;
            // In preview there is no remembered care result; otherwise the saved one is loaded.
            _lastBackgroundResult = previewMode ? null : BackgroundCareService.LoadLastResult();

            // Docking runs from the back of the z-order: the sidebar takes the full height, the
            // top bar the rest of the width, and the content host what is left.
            _contentHost = new Panel { Name = "ContentHost", Dock = DockStyle.Fill, BackColor = Theme.Canvas, Padding = new Padding(28, 24, 28, 20) };
            Controls.Add(_contentHost);
            Controls.Add(BuildTopbar());
            Controls.Add(BuildSidebar());
            _completionToast = new CompletionToast();
            // Added after the other surfaces and brought to front so it paints over them. Resize
            // keeps it in place as the window changes size.
            Controls.Add(_completionToast);
            _completionToast.BringToFront();
            Resize += RepositionCompletionToast;
            ShowPage("boost");

            // Preview stops here, so _notifyIcon and _backgroundTimer stay null, which HideToTray
            // and OnFormClosed check for.
            if (_previewMode) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open PC Booster Pro", null, delegate { ShowFromTray(null); });
            menu.Items.Add("Exit", null, delegate { ExitFromTray(); });
            _notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = AppInfo.ProductName, ContextMenuStrip = menu, Visible = true };
            _notifyIcon.DoubleClick += delegate { ShowFromTray(null); };
            _notifyIcon.BalloonTipClicked += delegate { ShowFromTray(_suggestionPage); };
            // The first check comes soon after start; later ones every 15 minutes, and the service
            // decides whether an automatic scan is due.
            _backgroundTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            // The first tick raises the interval to 900000 ms, so only the first wait is 5
            // seconds. The scan call is not awaited.
            _backgroundTimer.Tick += delegate { _backgroundTimer.Interval = 15 * 60 * 1000; RunBackgroundCareScanAsync(false); };
            _backgroundTimer.Start();
        }

        private void HideToTray(bool showHint)
        {
            Hide();
            // The hint appears once at most. It needs a tray icon, and BackgroundCareService
            // records that it was shown.
            if (!showHint || _notifyIcon == null || BackgroundCareService.CloseHintShown) return;
            _notifyIcon.BalloonTipTitle = "PC Booster Pro is still running";
            _notifyIcon.BalloonTipText = "Background care keeps checking quietly. Use the tray icon to open or exit.";
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(5000);
            BackgroundCareService.MarkCloseHintShown();
        }

        private void ShowFromTray(string page)
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // A null or empty page only restores the window; the balloon click passes
            // _suggestionPage to open that page.
            if (!String.IsNullOrEmpty(page)) OpenReviewPage(page);
        }

        private void ExitFromTray()
        {
            _exiting = true;
            // Cancels a running background scan before the application ends.
            if (_backgroundScanCancellation != null) _backgroundScanCancellation.Cancel();
            _notifyIcon.Visible = false;
            Application.Exit();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing by the user hides the window; background care goes on in the tray.
            if (!_previewMode && !_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray(true);
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Both are null in preview mode.
            if (_notifyIcon != null) _notifyIcon.Dispose();
            if (_backgroundTimer != null) _backgroundTimer.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Moves the window while the left button is held on the area or one of its labels and
        /// pictures; buttons keep their own clicks.
        /// </summary>
        private void BindWindowDrag(Control area)
        {
            area.MouseDown += DragMouseDown;
            area.MouseMove += DragMouseMove;
            area.MouseUp += delegate { _dragging = false; };
            area.DoubleClick += delegate { ToggleMaximize(); };
            foreach (Control child in area.Controls)
            {
                // Button-based children are skipped so their clicks do not start drags. Only
                // direct children are bound, not deeper ones.
                if (child is ButtonBase) continue;
                child.MouseDown += DragMouseDown;
                child.MouseMove += DragMouseMove;
                child.MouseUp += delegate { _dragging = false; };
            }
        }

        private void DragMouseDown(object sender, MouseEventArgs e)
        {
            // A maximised window cannot be dragged.
            if (e.Button != MouseButtons.Left || WindowState == FormWindowState.Maximized) return;
            _dragging = true;
            _dragCursorStart = Cursor.Position;
            _dragWindowStart = Location;
        }

        private void DragMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Point cursor = Cursor.Position;
            // Example: mouse down at cursor (500,300) with the window at (100,80); moving to
            // (530,290) places it at (130,70).
            Location = new Point(_dragWindowStart.X + cursor.X - _dragCursorStart.X, _dragWindowStart.Y + cursor.Y - _dragCursorStart.Y);
        }

        /// <summary>
        /// A borderless window would maximise over the taskbar; this limits it to the work area
        /// of its screen.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmGetMinMaxInfo && m.LParam != IntPtr.Zero)
            {
                Screen screen = Screen.FromHandle(Handle);
                NativeMinMaxInfo info = (NativeMinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(NativeMinMaxInfo));
                // MaxPosition is relative to the monitor's top-left corner, hence the work-area
                // offset from the screen bounds. For example, a 48-pixel taskbar along the top
                // gives Y = 48.
                info.MaxPosition.X = screen.WorkingArea.Left - screen.Bounds.Left;
                info.MaxPosition.Y = screen.WorkingArea.Top - screen.Bounds.Top;
                info.MaxSize.X = screen.WorkingArea.Width;
                info.MaxSize.Y = screen.WorkingArea.Height;
                // MinTrackSize carries MinimumSize into the same reply, so sizing by the system
                // honours it too.
                info.MinTrackSize.X = MinimumSize.Width;
                info.MinTrackSize.Y = MinimumSize.Height;
                Marshal.StructureToPtr(info, m.LParam, false);
                // The edited structure is copied back, and the message is answered as handled
                // without calling base.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
