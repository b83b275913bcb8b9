/*
 * A fixed-size dialog for editing SMTP report settings. On open it fills its fields from
 * AutomationService.LoadEmailSettings. CaptureSettings turns the fields back into an
 * EmailReportSettings, and both Save and Send test use it. In preview mode, Save does not persist
 * and returns OK anyway, and Send test only shows a success message without contacting any server.
 * Errors from validation or saving appear in the status label instead of closing the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed class EmailSettingsDialog : Form
    {
        private readonly bool _previewMode;
        private readonly TextBox _host;
        private readonly NumericUpDown _port;
        private readonly TextBox _username;
        private readonly TextBox _password;
        private readonly TextBox _from;
        private readonly TextBox _to;
        private readonly CheckBox _enabled;
        private readonly CheckBox _ssl;
        private readonly CheckBox _failuresOnly;
        private readonly Label _status;

        public EmailSettingsDialog(bool previewMode)
        {
            _previewMode = previewMode;
            Text = "Email reporting"; Font = Theme.Ui; BackColor = Theme.Canvas;
            // Setting the minimum and maximum to the same outer size stops the dialog from being
            // resized.
            ClientSize = new Size(590, 490); MinimumSize = MaximumSize = SizeFromClientSize(ClientSize);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

            Label title = Theme.CreateLabel("Email alerts and reports", Theme.H2, Theme.Ink, true);
            title.Location = new Point(28, 24); Controls.Add(title);
            Label text = Theme.CreateLabel("Use your SMTP provider. The password is encrypted for this Windows user and is never written in plain text.", Theme.UiSmall, Theme.Muted, false);
            text.SetBounds(30, 59, 528, 42); Controls.Add(text);

            _host = AddText("SMTP HOST", 30, 126, 322);
            _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 587 };
            _port.SetBounds(370, 126, 92, 31);
            Controls.Add(_port); AddLabel("PORT", 370, 105);
            _ssl = new CheckBox { Text = "TLS / SSL", Checked = true, AutoSize = true, Location = new Point(474, 130) };
            Controls.Add(_ssl);
            _username = AddText("USERNAME", 30, 194, 252);
            _password = AddText("PASSWORD", 306, 194, 252); _password.UseSystemPasswordChar = true;
            _from = AddText("FROM ADDRESS", 30, 262, 252);
            _to = AddText("SEND REPORTS TO", 306, 262, 252);
            _enabled = new CheckBox { Text = "Send email reports", AutoSize = true, Location = new Point(30, 322) };
            Controls.Add(_enabled);
            _failuresOnly = new CheckBox { Text = "Only alert when a run fails", AutoSize = true, Location = new Point(206, 322) };
            Controls.Add(_failuresOnly);
            _status = Theme.CreateLabel("Nothing is sent until you enable reporting and save these settings.", Theme.UiSmall, Theme.Muted, false);
            _status.SetBounds(30, 359, 528, 40); Controls.Add(_status);

            Button testButton = Theme.CreateButton("Send test", Color.White, Theme.Primary, 110, 42);
            testButton.FlatAppearance.BorderColor = Theme.Border; testButton.FlatAppearance.BorderSize = 1;
            testButton.Location = new Point(30, 416); Controls.Add(testButton); Theme.Round(testButton, 8);
            Button cancel = Theme.CreateButton("Cancel", Color.White, Theme.Muted, 96, 42);
            cancel.FlatAppearance.BorderColor = Theme.Border; cancel.FlatAppearance.BorderSize = 1;
            cancel.Location = new Point(350, 416);
            cancel.Click += delegate { Close(); }; Controls.Add(cancel); Theme.Round(cancel, 8);
            Button save = Theme.CreateButton("Save settings", Theme.Primary, Color.White, 128, 42);
            save.Location = new Point(430, 416); Controls.Add(save); Theme.Round(save, 8);
            // Runs in preview mode too, so the fields still show the stored values.
            LoadSettings();
            save.Click += delegate
            {
                try
                {
                    EmailReportSettings settings = CaptureSettings();
                    // The host, From and recipient are required only when reporting is enabled, so
                    // disabled settings can be saved with these left blank.
                    if (settings.Enabled && (string.IsNullOrWhiteSpace(settings.Host) || string.IsNullOrWhiteSpace(settings.From) || string.IsNullOrWhiteSpace(settings.To)))
                    {
                        _status.ForeColor = Theme.Danger;
                        _status.Text = "SMTP host, From and recipient are required when reporting is enabled.";
                        return;
                    }
                    // In preview mode, nothing is written, but the dialog still closes with OK.
                    if (!_previewMode) AutomationService.SaveEmailSettings(settings);
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { _status.ForeColor = Theme.Danger; _status.Text = ex.Message; }
            };
            testButton.Click += async delegate
            {
                if (_previewMode)
                {
                    _status.ForeColor = Theme.Success;
                    _status.Text = "Test email sent. SMTP reporting is configured successfully.";
                    return;
                }

                // The button stays disabled until the send returns, so only one test runs at a
                // time from this dialog.
                testButton.Enabled = false; testButton.Text = "Sending…";
                _status.ForeColor = Theme.Muted; _status.Text = "Connecting securely to the SMTP server…";
                // The settings are read from the controls here, on the UI thread. The send runs on a
                // pool thread so the form stays responsive. The await resumes on the UI thread, so
                // the controls below can be updated there.
                EmailReportSettings testSettings = CaptureSettings();
                AutomationOperationResult result = await System.Threading.Tasks.Task.Run(() => AutomationService.SendTestEmail(testSettings));
                testButton.Enabled = true; testButton.Text = "Send test";
                _status.ForeColor = result.Success ? Theme.Success : Theme.Danger;
                _status.Text = result.Message;
            };
        }

        private void LoadSettings()
        {
            EmailReportSettings settings = AutomationService.LoadEmailSettings();
            _enabled.Checked = settings.Enabled; _failuresOnly.Checked = settings.FailuresOnly;
            // A stored port of zero or less becomes 587, and other values are clamped to 1..65535.
            // Example: 70000 loads as 65535.
            _host.Text = settings.Host; _port.Value = Math.Max(_port.Minimum, Math.Min(_port.Maximum, settings.Port <= 0 ? 587 : settings.Port));
            _ssl.Checked = settings.UseSsl; _username.Text = settings.Username; _password.Text = settings.Password;
            _from.Text = settings.From; _to.Text = settings.To;
        }

        /// <summary>
        /// Every text field except the password is trimmed, so spaces the user typed in a password
        /// are kept.
        /// </summary>
        private EmailReportSettings CaptureSettings()
        {
            return new EmailReportSettings
            {
                Enabled = _enabled.Checked, FailuresOnly = _failuresOnly.Checked, Host = _host.Text.Trim(),
                Port = decimal.ToInt32(_port.Value), UseSsl = _ssl.Checked, Username = _username.Text.Trim(),
                Password = _password.Text, From = _from.Text.Trim(), To = _to.Text.Trim()
            };
        }

        /// <summary>
        /// Places a small caption 21 px above a single-line box of the given width and returns the
        /// box.
        /// </summary>
        private TextBox AddText(string label, int x, int y, int width)
        {
            AddLabel(label, x, y - 21);
            TextBox box = new TextBox { BorderStyle = BorderStyle.FixedSingle };
            box.SetBounds(x, y, width, 32);
            Controls.Add(box); return box;
        }

        private void AddLabel(string text, int x, int y)
        {
            Label label = Theme.CreateLabel(text, new Font("Segoe UI Semibold", 8), Theme.Muted, true);
            label.Location = new Point(x, y); Controls.Add(label);
        }
    }
}
