/*
 * A self-painted card that reports a finished action, shown over an owner control near its
 * top-right corner. ShowMessage records the text and kind, positions the card and either places it
 * at once or starts a 16 ms timer. On each tick Animate slides the card in, holds it, then slides
 * it out and hides it. The tick counter is shared by both parts: Animate uses it to time the
 * close, and OnPaint uses it to size and fade the ring around the check mark. Reposition should be
 * called when the owner resizes so the card's resting spot follows the owner's right edge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed class CompletionToast : Control
    {
        private readonly Timer _timer;
        private Control _owner;
        private string _title;
        private string _detail;
        private int _targetLeft;
        private int _ticks;
        private bool _closing;
        private CompletionKind _kind;

        public CompletionToast()
        {
            Name = "CompletionToast";
            Size = new Size(390, 112);
            Visible = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            _timer = new Timer { Interval = 16 };
            _timer.Tick += Animate;
        }

        public void ShowMessage(Control owner, string title, string detail, CompletionKind kind, bool animate)
        {
            if (owner == null) return;
            _owner = owner;
            _title = title ?? "Action complete";
            _detail = detail ?? string.Empty;
            _kind = kind;
            // 18 is the tick at which the ring effect in OnPaint reaches its final state, so a
            // card shown without animation is drawn fully settled.
            _ticks = animate ? 0 : 18;
            _closing = false;
            Reposition();
            // An animated card starts just past the owner's right edge and slides in from there.
            Left = animate ? owner.ClientSize.Width + 8 : _targetLeft;
            Visible = true;
            BringToFront();
            Invalidate();
            if (animate) _timer.Start(); else _timer.Stop();
        }

        public void Reposition()
        {
            if (_owner == null) return;
            // Rests 22 px inside the owner's right edge but never left of x = 8. Example: an owner
            // 1000 px wide gives 1000 - 390 - 22 = 588.
            _targetLeft = Math.Max(8, _owner.ClientSize.Width - Width - 22);
            Top = 82;
            // Left is only snapped once the slide-in is settled and the card is not leaving, so a
            // resize during the animation does not cut the slide short.
            if (Visible && !_closing && _ticks >= 18) Left = _targetLeft;
        }

        public void Dismiss()
        {
            _timer.Stop();
            Visible = false;
        }

        /// <summary>
        /// A click anywhere on the card dismisses it. The "×" drawn in OnPaint is only a visual
        /// cue, not a separate hit area.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs eventargs)
        {
            base.OnMouseClick(eventargs);
            Dismiss();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs eventargs)
        {
            base.OnPaint(eventargs);
            Graphics g = eventargs.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color accent = _kind == CompletionKind.Success ? Theme.Success : Theme.Primary;

            // The shadow is the card's rectangle moved 4 px right and 5 px down. Both leave 8 px
            // of slack at the right edge so the shadow stays inside the control.
            Rectangle shadow = new Rectangle(6, 7, Width - 10, Height - 11);
            Rectangle card = new Rectangle(2, 2, Width - 10, Height - 11);
            using (GraphicsPath shadowPath = Theme.RoundedRectangle(shadow, 16))
            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(35, 13, 28, 53))) g.FillPath(shadowBrush, shadowPath);
            using (GraphicsPath path = Theme.RoundedRectangle(card, 16))
            using (SolidBrush back = new SolidBrush(Color.White))
            using (Pen border = new Pen(Color.FromArgb(205, 222, 232, 241)))
            {
                g.FillPath(back, path); g.DrawPath(border, path);
            }
            using (GraphicsPath rail = Theme.RoundedRectangle(new Rectangle(2, 2, 7, Height - 11), 3))
            using (SolidBrush railBrush = new SolidBrush(accent)) g.FillPath(railBrush, rail);

            // The ring grows and fades as ticks rise, up to 18. At tick 0 it has alpha 105 and a
            // 52 px diameter at (24, 25); at tick 18 it has alpha 15 and a 64 px diameter at (18,
            // 19).
            int pop = Math.Min(18, _ticks);
            int ringAlpha = Math.Max(0, 105 - (pop * 5));
            using (Pen ring = new Pen(Color.FromArgb(ringAlpha, accent), 2f)) g.DrawEllipse(ring, 24 - pop / 3, 25 - pop / 3, 52 + pop * 2 / 3, 52 + pop * 2 / 3);
            using (SolidBrush circle = new SolidBrush(Color.FromArgb(232, accent))) g.FillEllipse(circle, 30, 31, 40, 40);
            using (Pen check = new Pen(Color.White, 3f)) { check.StartCap = check.EndCap = LineCap.Round; g.DrawLines(check, new[] { new Point(40, 51), new Point(48, 59), new Point(61, 43) }); }
            using (SolidBrush sparkle = new SolidBrush(Color.FromArgb(150, accent))) { g.FillEllipse(sparkle, 21, 22, 5, 5); g.FillEllipse(sparkle, 70, 22, 4, 4); g.FillEllipse(sparkle, 75, 70, 5, 5); }

            using (Font titleFont = new Font("Segoe UI Semibold", 12))
            using (Font detailFont = new Font("Segoe UI", 9))
            using (Font labelFont = new Font("Segoe UI Semibold", 7.5f))
            using (SolidBrush titleBrush = new SolidBrush(Theme.Ink))
            using (SolidBrush detailBrush = new SolidBrush(Theme.Muted))
            using (SolidBrush labelBrush = new SolidBrush(accent))
            {
                g.DrawString(_title, titleFont, titleBrush, new RectangleF(88, 18, Width - 125, 25));
                g.DrawString(_detail, detailFont, detailBrush, new RectangleF(88, 45, Width - 117, 39));
                g.DrawString(_kind == CompletionKind.Success ? "ACTION COMPLETE" : "ACTION UPDATE", labelFont, labelBrush, new PointF(88, 86));
            }
            using (Font close = new Font("Segoe UI", 10))
            using (SolidBrush closeBrush = new SolidBrush(Color.FromArgb(135, Theme.Muted)))
                g.DrawString("×", close, closeBrush, new PointF(Width - 31, 14));
        }

        /// <summary>
        /// While the card is not closing, each tick moves it a third of the way to its target,
        /// capped at 46 px per tick. Example: from 1008 toward 588 the first steps are -46, and the
        /// last 2 px or less are snapped.
        /// </summary>
        private void Animate(object sender, EventArgs eventargs)
        {
            _ticks++;
            if (!_closing)
            {
                int distance = _targetLeft - Left;
                if (Math.Abs(distance) > 2) Left += Math.Max(-46, Math.Min(46, distance / 3));
                else Left = _targetLeft;
                // After 270 ticks, nominally about 4.3 s at 16 ms per tick, the card starts
                // closing whether or not it is clicked.
                if (_ticks >= 270) _closing = true;
            }
            else
            {
                Left += 32;
                // While closing, the card moves 32 px right per tick and is hidden, with the timer
                // stopped, once it passes 8 px beyond the owner's right edge.
                if (_owner == null || Left > _owner.ClientSize.Width + 8) Dismiss();
            }
            // Only the ring effect changes what is painted, and it stops changing at tick 18.
            // Moving Left needs no repaint, so redraws stop after tick 30.
            if (_ticks < 30) Invalidate();
        }
    }
}
