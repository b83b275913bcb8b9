using System;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// A step's status notice in the window's completion card. The user may dismiss (kill) it
    /// while the step still runs; WaitForCompletion then reports false, and the caller drops the
    /// step's result.
    /// </summary>
    internal sealed class KillableStatusDialog
    {
        private readonly CompletionToast _toast;
        private bool _completed;
        private bool _killed;

        public KillableStatusDialog(CompletionToast toast, Control owner, string title, string detail, CompletionKind kind)
        {
            _toast = toast;
            _toast.MouseClick += Killed;
            _toast.ShowMessage(owner, title, detail, kind, true);
        }

        /// <summary>
        /// The notice only reports an outcome: nothing waits on it, and it may be closed at will.
        /// </summary>
        public void Allow()
        {
            NotifyCompletion();
        }

        public void NotifyCompletion()
        {
            _completed = true;
            _toast.MouseClick -= Killed;
        }

        /// <summary>
        /// True unless the user dismissed the notice before its step completed.
        /// </summary>
        public bool WaitForCompletion()
        {
            NotifyCompletion();
            return !_killed;
        }

        public void Close()
        {
            bool showing = !_completed;
            NotifyCompletion();
            if (showing) _toast.Dismiss();
        }

        private void Killed(object sender, MouseEventArgs e)
        {
            if (!_completed) _killed = true;
            NotifyCompletion();
        }
    }
}
