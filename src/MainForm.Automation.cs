/*
 * Builds the Automation page as one method whose local delegates share the editor's state: the
 * profile being edited and the cancellation source of a running profile. refresh reloads the saved
 * profiles from AutomationService into the grid and passes the chosen one to edit, which fills
 * every editor field; grid clicks and New profile call edit directly. Save, Run now and Delete
 * each check preview mode first, then call AutomationService on a worker thread with Task.Run and
 * check IsDisposed before touching controls again. A Resize handler splits the page width between
 * the list and the editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The Automation page: saved profiles on the left, the profile editor on the right.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the Automation page. Clicking a profile loads it into the editor; Save stores the
        /// editor (as a new profile after "New profile") and registers its schedule through
        /// AutomationService. In preview mode nothing is saved, run or deleted.
        /// </summary>
        private Control BuildAutomationPage()
        {
            Panel page = CreateStandardPage("AUTOMATION", "Care that runs on schedule.", "Save cleanup, deep cleanup or storage scan profiles, run them daily or weekly through Windows Task Scheduler, and get the results by email.");
            // The profile the editor holds; null while a new profile is being entered.
            AutomationProfile editing = null;
            // Non-null only while Run now is running a profile; the run button and the page's
            // Disposed handler use it to tell whether there is a run to cancel.
            CancellationTokenSource runCancellation = null;

            // Placeholder text only; refresh replaces it with the profile counts as soon as the
            // page is built.
            Label listStatus = Theme.CreateLabel("No saved profiles yet.", Theme.UiSmall, Theme.Muted, true);
            listStatus.Location = new Point(2, 142);
            page.Controls.Add(listStatus);
            // Both header actions are placed at left 0 here; the Resize handler moves Email
            // settings to the right edge and puts New profile 10 px to its left.
            Button email = AddPageAction(page, "EmailSettingsAction", "Email settings", Color.White, Theme.Primary, 140, 0, 130);
            Button create = AddPageAction(page, "AutomationNewAction", "New profile", Color.White, Theme.Primary, 120, 0, 130);

            // Each row's Tag holds its AutomationProfile, which CellClick hands to edit.
            DataGridView grid = CreateGrid();
            grid.Name = "AutomationProfilesGrid";
            grid.SetBounds(0, 186, 380, 440);
            grid.Columns.Add("Name", "Profile");
            grid.Columns.Add("Mode", "Mode");
            grid.Columns.Add("Schedule", "Schedule");
            // FillWeight only matters when the columns fill the grid's width; 160 against the
            // default 100 makes the Profile column wider than the other two.
            grid.Columns[0].FillWeight = 160;
            page.Controls.Add(grid);

            // The starting left of 396 is the list's 380 px width plus a 16 px gap, the same gap
            // the Resize handler keeps.
            CardPanel editor = new CardPanel();
            editor.SetBounds(396, 186, 560, 440);
            page.Controls.Add(editor);
            Label heading = Theme.CreateLabel("New profile", Theme.H3, Theme.Ink, true);
            heading.Location = new Point(22, 18);
            editor.Controls.Add(heading);
            TextBox name = new TextBox { Name = "AutomationNameInput", Font = Theme.Ui };
            AddAutomationField(editor, "PROFILE NAME", name, 22, 58, 500);
            ComboBox mode = new ComboBox { Name = "AutomationModeInput", DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Ui };
            // The items are the enum values themselves, so SelectedItem casts straight back to
            // AutomationMode in the save handler.
            mode.Items.AddRange(new object[] { AutomationMode.Normal, AutomationMode.Deep, AutomationMode.Storage });
            mode.SelectedItem = AutomationMode.Normal;
            AddAutomationField(editor, "MODE", mode, 22, 122, 150);
            ComboBox frequency = new ComboBox { Name = "AutomationFrequencyInput", DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Ui };
            frequency.Items.AddRange(new object[] { AutomationFrequency.Daily, AutomationFrequency.Weekly });
            frequency.SelectedItem = AutomationFrequency.Daily;
            AddAutomationField(editor, "FREQUENCY", frequency, 190, 122, 140);
            // Only hour and minute are shown and kept; the date part is today and is dropped when
            // the profile is saved.
            DateTimePicker start = new DateTimePicker { Name = "AutomationTimeInput", Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Font = Theme.Ui, Value = DateTime.Today.AddHours(9) };
            AddAutomationField(editor, "START TIME", start, 348, 122, 110);
            TextBox targets = new TextBox { Name = "AutomationTargetsInput", Font = Theme.Ui, Multiline = true, ScrollBars = ScrollBars.Vertical };
            AddAutomationField(editor, "STORAGE TARGETS", targets, 22, 186, 500);
            // Set after AddAutomationField, which makes every input 30 px tall, so the multiline
            // box ends up 52 px tall.
            targets.Height = 52;
            Label targetsHint = Theme.CreateLabel("Storage targets: one drive, folder or UNC share per line, or separated by semicolons.", Theme.UiSmall, Theme.Muted, false);
            targetsHint.SetBounds(22, 264, 500, 22);
            editor.Controls.Add(targetsHint);
            // Starts checked, matching what edit(null) sets for a new profile.
            CheckBox enabled = new CheckBox { Name = "AutomationEnabledInput", Text = "Run on schedule", Checked = true, AutoSize = true, Location = new Point(22, 294) };
            editor.Controls.Add(enabled);
            CheckBox autoClean = new CheckBox { Name = "AutomationAutoCleanInput", Text = "Clean recommended items automatically", AutoSize = true, Location = new Point(190, 294) };
            editor.Controls.Add(autoClean);
            Button save = AddPageAction(editor, "AutomationSaveAction", "Save profile", Theme.Primary, Color.White, 130, 22, 334);
            Button run = AddPageAction(editor, "AutomationRunAction", "Run now", Color.White, Theme.Primary, 120, 162, 334);
            // Placed at left 0; the Resize handler right-aligns it inside the editor.
            Button delete = AddPageAction(editor, "AutomationDeleteAction", "Delete", Color.White, Theme.Danger, 100, 0, 334);
            Label editorStatus = Theme.CreateLabel("Enter a profile and save it. Enabled profiles are registered with Windows Task Scheduler.", Theme.UiSmall, Theme.Muted, false);
            editorStatus.SetBounds(22, 388, 500, 40);
            editor.Controls.Add(editorStatus);

            // Loads a saved profile into the editor, or clears the editor for a new one.
            Action<AutomationProfile> edit = delegate(AutomationProfile profile)
            {
                // editing decides whether Save keeps an existing Id or sends a null Id for a new
                // profile, and which profile Run now and Delete act on.
                editing = profile;
                heading.Text = profile == null ? "New profile" : profile.Name;
                name.Text = profile == null ? String.Empty : profile.Name;
                mode.SelectedItem = profile == null ? AutomationMode.Normal : profile.Mode;
                frequency.SelectedItem = profile == null ? AutomationFrequency.Daily : profile.Frequency;
                // The stored StartTime is a span from midnight, so adding it to today gives a
                // picker value, e.g. 09:30 becomes today at 09:30.
                start.Value = DateTime.Today + (profile == null ? TimeSpan.FromHours(9) : profile.StartTime);
                targets.Text = profile == null ? String.Empty : profile.Targets;
                // A new profile starts enabled and without auto-clean; a saved one shows its own
                // flags.
                enabled.Checked = profile == null || profile.Enabled;
                autoClean.Checked = profile != null && profile.AutoClean;
                // Run and Delete need a saved profile, so both are off while a new one is entered.
                run.Enabled = profile != null;
                delete.Enabled = profile != null;
            };
            // Reloads the saved profiles and puts the one with the given Id back into the editor.
            Action<string> refresh = delegate(string selectedId)
            {
                // Rewrites the grid, so it must run on the UI thread; the save and delete handlers
                // call it after their await has returned.
                List<AutomationProfile> profiles = AutomationService.LoadProfiles();
                AutomationProfile selected = null;
                grid.Rows.Clear();
                int scheduled = 0;
                foreach (AutomationProfile profile in profiles)
                {
                    // An enabled profile shows its frequency and 24-hour start, e.g. Weekly at
                    // 18:05 reads "Weekly 18:05"; a disabled one shows "Off".
                    int row = grid.Rows.Add(profile.Name, profile.Mode.ToString(), profile.Enabled ? profile.Frequency + " " + profile.StartTime.ToString(@"hh\:mm", CultureInfo.InvariantCulture) : "Off");
                    grid.Rows[row].Tag = profile;
                    if (profile.Enabled) scheduled++;
                    // If no profile has the given Id, or selectedId is null, selected stays null
                    // and edit clears the editor for a new profile.
                    if (profile.Id == selectedId) selected = profile;
                }
                // No row is highlighted after a reload, even when the editor holds a profile.
                grid.ClearSelection();
                // Example: three profiles, two of them enabled, read "3 saved profiles • 2
                // scheduled".
                listStatus.Text = profiles.Count == 0 ? "No saved profiles yet." : profiles.Count.ToString("N0") + " saved profiles • " + scheduled.ToString("N0") + " scheduled";
                edit(selected);
            };
            grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // RowIndex is -1 for a header click, which is ignored.
                if (e.RowIndex >= 0) edit(grid.Rows[e.RowIndex].Tag as AutomationProfile);
            };
            // Clears the editor, so the next Save sends a profile with a null Id.
            create.Click += delegate { grid.ClearSelection(); edit(null); name.Focus(); };
            email.Click += delegate
            {
                // The dialog receives the preview flag and is disposed once it closes.
                using (EmailSettingsDialog dialog = new EmailSettingsDialog(_previewMode)) dialog.ShowDialog(this);
            };
            save.Click += async delegate
            {
                // Parsed before validation so an empty list can reject a storage profile; the
                // saved Targets text is the parsed entries joined with "; ", so C:\ and D:\Data
                // become "C:\; D:\Data".
                IList<string> parsed = StorageMapService.ParseTargets(targets.Text);
                if (String.IsNullOrWhiteSpace(name.Text))
                {
                    ShowError("Enter a name for the profile.");
                    return;
                }
                // Only Storage requires targets; the other modes may be saved without any.
                if ((AutomationMode)mode.SelectedItem == AutomationMode.Storage && parsed.Count == 0)
                {
                    ShowError("Enter at least one drive, folder or UNC share for a storage profile.");
                    return;
                }
                // Id carries over from the profile in the editor, or is null for one entered after
                // New profile.
                AutomationProfile profile = new AutomationProfile
                {
                    Id = editing == null ? null : editing.Id,
                    Name = name.Text.Trim(),
                    Mode = (AutomationMode)mode.SelectedItem,
                    Frequency = (AutomationFrequency)frequency.SelectedItem,
                    StartTime = new TimeSpan(start.Value.Hour, start.Value.Minute, 0),
                    Enabled = enabled.Checked,
                    AutoClean = autoClean.Checked,
                    Targets = String.Join("; ", parsed)
                };
                // Validation still runs in preview; the built profile is then dropped.
                if (_previewMode)
                {
                    ShowCompletion("Profile preview saved", "Preview saved no profile and registered no scheduled task.", CompletionKind.Information);
                    return;
                }
                // Disabled so a second save cannot start while the first runs on the worker
                // thread; finally re-enables it even when saving throws.
                save.Enabled = false;
                editorStatus.Text = "Saving the profile and its schedule…";
                try
                {
                    // The save, including registering its schedule, runs off the UI thread so the
                    // window stays responsive.
                    AutomationOperationResult result = await Task.Run(() => AutomationService.SaveProfile(profile));
                    // The form may have closed during the await; then no control is touched.
                    if (IsDisposed) return;
                    // Reloads the list and puts the saved profile back in the editor by its Id.
                    refresh(profile.Id);
                    editorStatus.Text = result.Message;
                    // An unsuccessful result is still reported as a saved profile, only without
                    // its schedule, and shown as a warning.
                    ShowCompletion(result.Success ? "Profile saved" : "Profile saved without schedule", result.Message, result.Success ? CompletionKind.Success : CompletionKind.Warning);
                }
                catch (Exception ex)
                {
                    editorStatus.Text = "The profile could not be saved.";
                    ShowError(ex.Message);
                }
                finally
                {
                    save.Enabled = true;
                }
            };
            // One button starts the run and, while it runs, stops it.
            run.Click += async delegate
            {
                // A click during a run only requests cancellation; the button stays disabled and
                // reads Stopping… until the run returns and finally restores it.
                if (runCancellation != null)
                {
                    runCancellation.Cancel();
                    run.Enabled = false;
                    run.Text = "Stopping…";
                    return;
                }
                // Captured before the await, so selecting another profile during the run does not
                // change what runs or what the messages name.
                AutomationProfile profile = editing;
                if (profile == null) return;
                if (_previewMode)
                {
                    ShowCompletion(profile.Name + " preview complete", "Preview ran nothing and recorded no activity.", CompletionKind.Information);
                    return;
                }
                runCancellation = new CancellationTokenSource();
                CancellationToken token = runCancellation.Token;
                run.Text = "Stop run";
                // Save and Delete stay off during the run so the running profile cannot be changed
                // or removed.
                save.Enabled = false;
                delete.Enabled = false;
                editorStatus.Text = "Running " + profile.Name + "…";
                try
                {
                    // Progress messages arrive on the worker thread, so each is posted to the UI
                    // thread with BeginInvoke, and posting stops once the form is disposed.
                    AutomationOperationResult result = await Task.Run(() => AutomationService.RunProfile(profile, token, delegate(string message)
                    {
                        if (!IsDisposed) BeginInvoke(new MethodInvoker(delegate { editorStatus.Text = message; }));
                    }));
                    if (IsDisposed) return;
                    // The run saved an activity record, so the reports page is rebuilt with it.
                    DiscardCachedPage("reports");
                    editorStatus.Text = result.Message;
                    // Cancelled is checked before Success, so a stopped run is reported as stopped
                    // whatever its Success flag holds.
                    if (result.Cancelled) ShowCompletion(profile.Name + " stopped", result.Message, CompletionKind.Information);
                    else if (result.Success) ShowCompletion(profile.Name + " complete", result.Message);
                    else ShowCompletion(profile.Name + " needs attention", result.Message, CompletionKind.Warning);
                }
                catch (Exception ex)
                {
                    editorStatus.Text = "The run could not finish.";
                    ShowError(ex.Message);
                }
                finally
                {
                    // finally runs on every path, including the early return after disposal, and
                    // clears runCancellation so the next click starts a new run.
                    runCancellation.Dispose();
                    runCancellation = null;
                    run.Text = "Run now";
                    // Uses editing rather than the run's profile, since the user may have picked
                    // another profile, or New profile, during the run.
                    run.Enabled = editing != null;
                    save.Enabled = true;
                    delete.Enabled = editing != null;
                }
            };
            delete.Click += async delegate
            {
                AutomationProfile profile = editing;
                if (profile == null) return;
                // Confirmation comes before the preview check, so preview shows the same prompt.
                bool confirmed = await ConfirmActionAsync("Delete automation profile?", "\"" + profile.Name + "\" and its scheduled task will be removed. Its past activity stays in Reports.", "Delete");
                if (!confirmed) return;
                if (_previewMode)
                {
                    ShowCompletion("Profile preview deleted", "Preview deleted no profile and no scheduled task.", CompletionKind.Information);
                    return;
                }
                try
                {
                    AutomationOperationResult result = await Task.Run(() => AutomationService.DeleteProfile(profile));
                    if (IsDisposed) return;
                    // After a successful delete no Id matches, so the editor clears; after a
                    // failure the same profile is loaded again.
                    refresh(result.Success ? null : profile.Id);
                    editorStatus.Text = result.Message;
                    if (result.Success) ShowCompletion("Profile deleted", result.Message);
                    else ShowError(result.Message);
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message);
                }
            };
            page.Resize += delegate
            {
                // All header and layout positions below derive from this usable width.
                int width = GetWorkspaceWidth(page);
                email.Left = Math.Max(0, width - email.Width);
                create.Left = email.Left - create.Width - 10;
                // The list takes two fifths of the width, at least 300 px; the editor the rest.
                grid.Width = Math.Max(300, (width - 16) * 2 / 5);
                // The editor starts 16 px right of the list and is at least 440 px tall, otherwise
                // the page height less its 186 px top and 20 px. Example: width 1000 gives a 393
                // px list and a 591 px editor.
                editor.SetBounds(grid.Right + 16, 186, width - grid.Width - 16, Math.Max(440, page.ClientSize.Height - 206));
                // The list always matches the editor's height.
                grid.Height = editor.Height;
                // 44 is the 22 px margin on each side of the editor's fields.
                int inner = editor.ClientSize.Width - 44;
                name.Width = inner;
                targets.Width = inner;
                targetsHint.Width = inner;
                editorStatus.Width = inner;
                // Right-aligns Delete with the same 22 px margin as the fields.
                delete.Left = editor.ClientSize.Width - delete.Width - 22;
            };
            // Closing the page cancels a running profile; the run's own finally then disposes the
            // source.
            page.Disposed += delegate { if (runCancellation != null) runCancellation.Cancel(); };
            // Fills the list once and opens the editor on a new profile.
            refresh(null);
            return page;
        }

        /// <summary>
        /// Places an input with its small caption above it on the editor card.
        /// </summary>
        private static void AddAutomationField(Control card, string caption, Control input, int left, int top, int width)
        {
            Label label = Theme.CreateLabel(caption, new Font("Segoe UI Semibold", 8.5F), Theme.Muted, true);
            label.Location = new Point(left, top);
            card.Controls.Add(label);
            // The input sits 22 px below its caption and is always 30 px tall; callers change the
            // height afterwards when they need another.
            input.SetBounds(left, top + 22, width, 30);
            card.Controls.Add(input);
        }
    }
}
