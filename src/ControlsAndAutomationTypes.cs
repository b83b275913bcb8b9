/*
 * Defines custom WinForms controls and the plain data types used for automation. ActivityButton
 * animates a sliding bar while its text signals work in progress; CardPanel and HeroPanel draw
 * rounded, themed surfaces; NavigationButton marks the active page with an edge bar. The controls
 * rely on the shared Theme helpers for colours and rounding. The data classes carry automation
 * profiles, run history, email report settings and operation outcomes, with no behaviour beyond
 * the derived task name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using System.Linq;
using System.Management;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Button that shows an animated progress strip along its bottom edge while it is busy.
    /// </summary>
    internal sealed class ActivityButton : Button
    {
        /// <summary>
        /// Drives the animation every 28 ms. The button owns it and disposes it in Dispose.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Advances 9 px per tick and wraps at Width + 54, so a 100 px button wraps after 154.
        /// Math.Max keeps the modulus at least 1.
        /// </summary>
        private int _position;
        public ActivityButton()
        {
            DoubleBuffered = true;
            _timer = new Timer();
            _timer.Interval = 28;
            _timer.Tick += delegate { _position = (_position + 9) % Math.Max(1, Width + 54); Invalidate(); };
        }
        protected override void OnTextChanged(EventArgs eventargs)
        {
            base.OnTextChanged(eventargs);
            // The button counts as busy when its text contains an ellipsis or starts with "Stop
            // scan", ignoring case. When it goes idle the position resets and the button repaints
            // so the bar disappears.
            bool busy = Text != null && (Text.IndexOf('…') >= 0 || Text.StartsWith("Stop scan", StringComparison.OrdinalIgnoreCase));
            if (busy && !_timer.Enabled) _timer.Start();
            else if (!busy && _timer.Enabled) { _timer.Stop(); _position = 0; Invalidate(); }
        }
        protected override void OnPaint(PaintEventArgs eventargs)
        {
            base.OnPaint(eventargs);
            if (Width < 2 || Height < 2) return;
            // Draws the strip only while animating and at least 20 by 8 px.
            if (!_timer.Enabled || Width < 20 || Height < 8) return;
            eventargs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int y = Height - 4;
            using (SolidBrush track = new SolidBrush(Color.FromArgb(55, ForeColor))) eventargs.Graphics.FillRectangle(track, 8, y, Width - 16, 2);
            // The bar is a quarter of the width, but never under 28 px. For Width 200 it is 50 px,
            // and at position 120 its x is 120 % 250 − 50 = 70, so it slides in from the left.
            int indicator = Math.Max(28, Width / 4);
            int x = (_position % (Width + indicator)) - indicator;
            using (SolidBrush bar = new SolidBrush(Color.FromArgb(210, ForeColor))) eventargs.Graphics.FillRectangle(bar, x, y - 1, indicator, 3);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
    internal sealed class CardPanel : Panel
    {
        public int Radius { get; set; }
        public Color BorderColor { get; set; }
        public CardPanel()
        {
            DoubleBuffered = true;
            // Defaults to a 14 px radius and the theme border and surface colours.
            Radius = 14; BorderColor = Theme.Border;
            BackColor = Theme.Surface;
            Padding = new Padding(22);
        }
        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            // Rounding is reapplied with the current Radius on every resize, so a changed Radius
            // takes effect at the next resize.
            Theme.Round(this, Radius);
        }
        protected override void OnPaint(PaintEventArgs eventargs)
        {
            base.OnPaint(eventargs);
            if (Width < 2 || Height < 2) return;
            eventargs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is shrunk by one pixel so the border stroke stays inside the client
            // area.
            using (GraphicsPath path = Theme.RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
            using (Pen pen = new Pen(BorderColor)) eventargs.Graphics.DrawPath(pen, path);
        }
    }
    internal sealed class HeroPanel : Panel
    {
        public HeroPanel()
        {
            DoubleBuffered = true;
            Padding = new Padding(34);
        }
        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            Theme.Round(this, 20);
        }
        protected override void OnPaintBackground(PaintEventArgs eventargs)
        {
            // Below 2 px the default background is painted instead of the gradient.
            if (Width < 2 || Height < 2) { base.OnPaintBackground(eventargs); return; }
            eventargs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // An 18° gradient from Theme.Navy, plus a faint 430 px glow circle offset up and right
            // so it overhangs the corner.
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Theme.Navy, Color.FromArgb(25, 80, 143), 18))
                eventargs.Graphics.FillRectangle(brush, ClientRectangle);
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(26, 57, 227, 209)))
                eventargs.Graphics.FillEllipse(glow, Width - 300, -120, 430, 430);
        }
    }
    internal sealed class NavigationButton : Button
    {
        private bool _active;
        public bool Active
        {
            get { return _active; }
            // Invalidates on every set, so the indicator appears or vanishes immediately.
            set { _active = value; Invalidate(); }
        }
        public NavigationButton()
        {
            DoubleBuffered = true;
        }
        protected override void OnPaint(PaintEventArgs eventargs)
        {
            base.OnPaint(eventargs);
            if (_active)
            {
                eventargs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // A 4 px cyan bar on the left edge, inset 10 px at the top and bottom.
                using (SolidBrush brush = new SolidBrush(Theme.Cyan)) eventargs.Graphics.FillRectangle(brush, 0, 10, 4, Height - 20);
            }
        }
    }
    /// <summary>
    /// A user-defined automation schedule: what to run, how often, when, and whether to clean
    /// automatically.
    /// </summary>
    internal sealed class AutomationProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public AutomationMode Mode { get; set; }
        public AutomationFrequency Frequency { get; set; }
        public TimeSpan StartTime { get; set; }
        public bool Enabled { get; set; }
        public bool AutoClean { get; set; }
        public string Targets { get; set; }
        /// <summary>
        /// Derived from Id. With Id "abc" the name is "raldaLia PC Booster Pro\abc", so changing Id
        /// changes the task name.
        /// </summary>
        public string TaskName { get { return "raldaLia PC Booster Pro\\" + Id; } }
    }
    /// <summary>
    /// One completed automation run. Sizes are in bytes as long values, and both timestamps are
    /// UTC.
    /// </summary>
    internal sealed class ActivityRecord
    {
        public string Id { get; set; }
        public string ProfileId { get; set; }
        public string ProfileName { get; set; }
        public string Mode { get; set; }
        public string Targets { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime CompletedUtc { get; set; }
        public bool Success { get; set; }
        public string Status { get; set; }
        public long ScannedBytes { get; set; }
        public long CandidateBytes { get; set; }
        public long CleanedBytes { get; set; }
        public int Files { get; set; }
        public int Errors { get; set; }
        public string Detail { get; set; }
    }
    internal sealed class EmailReportSettings
    {
        public bool Enabled { get; set; }
        public bool FailuresOnly { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }
    /// <summary>
    /// The outcome of an automation operation, with cancellation reported separately from success.
    /// </summary>
    internal sealed class AutomationOperationResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public string Message { get; set; }
    }
}
