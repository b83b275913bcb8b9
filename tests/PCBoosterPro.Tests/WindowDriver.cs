using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    /// <summary>
    /// Opens the main window as the program does and drives it through its named controls:
    /// sidebar buttons, clicks, a bounded wait that pumps the message loop, and answers to the
    /// modal dialogs a click opens. The product's HKCU key is removed again at the end.
    /// </summary>
    internal sealed class WindowDriver : IDisposable
    {
        /// <summary>
        /// The test collection of every class that opens the window. Mono's WinForms posts the
        /// window's task continuations to the thread that first made a control; the tests of one
        /// collection run on one thread, while another collection may run on another thread after
        /// an async test, where the continuations would never arrive.
        /// </summary>
        public const string Collection = "Main window";
        public const string ProductKey = "Software\\raldaLia Clouds\\PC Booster Pro";
        private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunValue = "raldaLia PC Booster Pro";
        public readonly MainForm Form;
        private readonly object _runEntry = ReadRunEntry();

        public WindowDriver()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);
            // A scan saved just now makes the automatic background scan not due during the test.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductKey + "\\BackgroundCare"))
                key.SetValue("LastScanUtc", DateTime.UtcNow.ToString("o"));
            Form = new MainForm(false);
            Form.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Opens a page with its sidebar button.
        /// </summary>
        public void Open(string page)
        {
            Click(page);
        }

        public T Find<T>(string name) where T : Control
        {
            Control[] matches = Form.Controls.Find(name, true);
            Assert.True(matches.Length == 1, name + " found " + matches.Length + " times");
            return (T)matches[0];
        }

        /// <summary>
        /// The one control of a type on the page shown now, for the few that have no name.
        /// </summary>
        public T OnPage<T>() where T : Control
        {
            return Descendants(Find<Control>("ContentHost")).OfType<T>().Single();
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in Descendants(child)) yield return grandchild;
            }
        }

        /// <summary>
        /// Makes the first row that matches the grid's one selected row, as a click on it does.
        /// </summary>
        public static void Select(DataGridView grid, Func<DataGridViewRow, bool> which)
        {
            DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(which);
            grid.ClearSelection();
            grid.CurrentCell = row.Cells[0];
            row.Selected = true;
            Application.DoEvents();
        }

        private static object ReadRunEntry()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath))
                return run == null ? null : run.GetValue(RunValue);
        }

        public void Click(string name)
        {
            ((IButtonControl)Find<Control>(name)).PerformClick();
            Application.DoEvents();
        }

        public void WaitFor(Func<bool> done, string what, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "Timed out waiting for " + what + "; toast: " + Toast);
        }

        /// <summary>
        /// The title of the completion card while it shows.
        /// </summary>
        public string Toast
        {
            get
            {
                Control toast = Find<Control>("CompletionToast");
                return toast.Visible ? (string)typeof(CompletionToast).GetField("_title", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(toast) : null;
            }
        }

        /// <summary>
        /// The detail text of the completion card while it shows.
        /// </summary>
        public string ToastDetail
        {
            get
            {
                Control toast = Find<Control>("CompletionToast");
                return toast.Visible ? (string)typeof(CompletionToast).GetField("_detail", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(toast) : null;
            }
        }

        public void WaitForToast(string title, int seconds = 60)
        {
            WaitFor(() => Toast == title, "the notice \"" + title + "\"", seconds);
        }

        /// <summary>
        /// Answers the next modal dialog (a confirmation, a message box) with the given result.
        /// Call before the click that opens it.
        /// </summary>
        public void Answer(DialogResult result)
        {
            Answer(dialog => dialog.DialogResult = result);
        }

        /// <summary>
        /// Types a full path into the next save dialog's file name box and presses Save.
        /// </summary>
        public void SaveAs(string path)
        {
            Answer(delegate(Form dialog)
            {
                Descendants(dialog).OfType<ComboBox>().Single(box => box.GetType() == typeof(ComboBox) && !box.Text.Contains("(*.")).Text = path;
                Descendants(dialog).OfType<Button>().Single(button => button.Text == "Save").PerformClick();
            });
        }

        private void Answer(Action<Form> answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != Form && form.Modal && form.Visible);
                if (dialog == null) return;
                timer.Stop();
                timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }

        public void Dispose()
        {
            // The window hides to the tray on a user close; the tray's Exit sets this flag.
            typeof(MainForm).GetField("_exiting", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, true);
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
            Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);
            // The care page's startup switch writes the program's own Run entry.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
            {
                if (_runEntry == null) run.DeleteValue(RunValue, false);
                else run.SetValue(RunValue, _runEntry);
            }
        }
    }
}
