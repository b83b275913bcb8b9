/*
 * Builds the software-update and driver pages of the main window and, in a nested partial class,
 * recycles the checked duplicate files. Each page is a panel whose controls are wired together by
 * local lambdas inside its builder method. A scan handler runs the service query on a pool thread,
 * a render delegate fills the grid and tags each row with its result object, and a refresh
 * delegate sets the action button from the selected row's tag. The install handlers share closure
 * state with the timer, resize, visibility and dispose handlers, so each page instance keeps its
 * own copy of that state. This state is an installing flag, the progress timer and its position.
 */
using System;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro {
 sealed partial class MainForm:Form {
  partial class duplicateRecycling{
   /// <summary>
   /// Recycles the checked rows of the duplicate list. Each item's third subitem is its group key
   /// and its Tag is the file path. Nothing happens when no row is checked. The method returns to
   /// its caller at the first await, so the window stays responsive while files are recycled.
   /// </summary>
   internal async void run(){
   if(results.CheckedItems.Count==0) return;
   // Per-group counts of checked rows and of all rows. Comparing them below stops a run that would
   // recycle every copy in a group.
   var checkedCount=new System.Collections.Generic.Dictionary<string,int>();
   var totalCount=new System.Collections.Generic.Dictionary<string,int>();
   var selectedPaths=new System.Collections.Generic.List<string>();long selectedBytes=0;
   foreach(System.Windows.Forms.ListViewItem item in results.Items){
    string key=item.SubItems[2].Text;
    totalCount[key]=totalCount.ContainsKey(key)?totalCount[key]+1:1;
    if(item.Checked){
     checkedCount[key]=checkedCount.ContainsKey(key)?checkedCount[key]+1:1;
     string path=System.Convert.ToString(item.Tag);selectedPaths.Add(path);
     // File sizes only feed the confirmation text. A file that cannot be read therefore adds
     // nothing instead of aborting the run.
     try{selectedBytes+=new System.IO.FileInfo(path).Length;}catch{}
    }
   }
   // A group is rejected when its checked count reaches its total, and the whole run stops with an
   // error. Example: a group with 3 rows and 3 checked fails, while 2 of 3 checked passes. Groups
   // with no checked rows never appear in checkedCount, so they are not tested.
   foreach(var group in checkedCount) if(group.Value>=totalCount[group.Key]){owner.ShowError("Leave at least one file unchecked in duplicate group "+group.Key+".");return;}
   if(!ConfirmDialog.Confirm(owner,"Duplicate finder","Recycle selected duplicate copies?",selectedPaths.Count.ToString("N0")+" reviewed files ("+JunkCleanerService.FormatBytes(selectedBytes)+") will be sent to the Windows Recycle Bin. One unchecked copy remains in every group.","Recycle copies",Theme.Danger)) return;
   // The button is disabled so a second click cannot start another recycle while this one runs;
   // updateRecycleAction is called once the run has finished.
   recycle.Enabled=false;recycle.Text="Recycling copies…";
   // The recycle call runs on a pool thread. The code after the await resumes on the UI thread,
   // which the list and label updates below need.
   var result=await System.Threading.Tasks.Task.Run(()=>SystemToolsService.RecycleFiles(selectedPaths));
   // Only paths the service reports as recycled are removed from the list. The set compares
   // without regard to letter case, as Windows paths do, so a Tag that differs only in case still
   // matches.
   var removed=new System.Collections.Generic.HashSet<string>(result.RecycledPaths,System.StringComparer.OrdinalIgnoreCase);
   // Walking backwards keeps the indices of unvisited items valid, because RemoveAt shifts the
   // later items down.
   for(int i=results.Items.Count-1;i>=0;i--)if(removed.Contains(System.Convert.ToString(results.Items[i].Tag))) results.Items.RemoveAt(i);
   // Files that could not be moved are counted in the status text rather than failing the run, so
   // a partial result is shown as one.
   duplicateStatus.Text=result.RecycledPaths.Count.ToString("N0")+" files moved to Recycle Bin"+(result.Errors.Count==0?".":"; "+result.Errors.Count+" could not be moved.");updateRecycleAction();
   owner.ShowCompletion("Duplicates recycled",result.RecycledPaths.Count.ToString("N0")+" files moved to the Recycle Bin"+(result.Errors.Count==0?".":" • "+result.Errors.Count+" skipped."));
  }}
  /// <summary>
  /// Builds the Software Updater page. winget availability is checked once, when the page is built.
  /// When winget is absent the scan button stays disabled and the labels explain why. All handler
  /// state lives in locals that the lambdas below capture.
  /// </summary>
  System.Windows.Forms.Panel CreateSoftwarePage(){
   var page=new System.Windows.Forms.Panel{Dock=DockStyle.Fill,BackColor=Theme.Window,AutoScroll=true};
   int width=GetWorkspaceWidth(page); bool wingetAvailable=SystemToolsService.HasWinget();
   new System.Windows.Forms.Label{Text="Software Updater",Parent=page,Location=new System.Drawing.Point(32,24),Size=new System.Drawing.Size(420,36),ForeColor=Theme.Ink,Font=new System.Drawing.Font("Segoe UI Semibold",24F)};
   new System.Windows.Forms.Label{Text="Detect outdated desktop apps from Microsoft/vendor winget sources and install the exact same trusted updates without opening another utility.",Parent=page,Location=new System.Drawing.Point(34,66),Size=new System.Drawing.Size(650,25),ForeColor=Theme.Muted,Font=Theme.Ui};
   var summary=new CardPanel{Parent=page,Location=new System.Drawing.Point(0,112),Size=new System.Drawing.Size(width,100)};
   new System.Windows.Forms.Label{Text="Available updates",Parent=summary,Location=new System.Drawing.Point(24,15),Size=new System.Drawing.Size(250,24),ForeColor=Theme.Ink,Font=Theme.UiSemibold};
   // Shows a dash until the first scan. After that it shows the update count, which each
   // successful install lowers by one.
   var updateMetric=new System.Windows.Forms.Label{Text=wingetAvailable?"—":"N/A",Parent=summary,Location=new System.Drawing.Point(24,46),Size=new System.Drawing.Size(240,38),ForeColor=Theme.Primary,Font=new System.Drawing.Font("Segoe UI Semibold",23F)};
   var scan=Theme.CreateButton("Scan applications",Theme.Cyan,System.Drawing.Color.White,170,42);scan.Parent=summary;scan.Location=new System.Drawing.Point(width-194,29);scan.Enabled=wingetAvailable;
   // Thin track for the indeterminate progress animation, hidden except during an install. Its
   // width leaves room for the scan button, with a floor of 160 pixels.
   var progressTrack=new System.Windows.Forms.Panel{Parent=summary,Location=new System.Drawing.Point(24,84),Size=new System.Drawing.Size(Math.Max(160,scan.Left-48),2),BackColor=Theme.Line,Visible=false};
   var progressPulse=new System.Windows.Forms.Panel{Parent=progressTrack,Location=new System.Drawing.Point(0,0),Size=new System.Drawing.Size(110,2),BackColor=Theme.Primary};
   var status=new System.Windows.Forms.Label{Text=wingetAvailable?"Click scan to review outdated apps":"Window Package Manager is not available",Parent=page,Location=new System.Drawing.Point(38,226),Size=new System.Drawing.Size(Math.Max(240,width-280),24),ForeColor=Theme.Muted,Font=Theme.Ui};
   // The grid height leaves 330 pixels for the header, summary and footer controls, and never
   // drops below 140.
   var grid=CreateGrid();grid.Size=new System.Drawing.Size(width,Math.Max(140,page.ClientSize.Height-330));grid.Parent=page;grid.Location=new System.Drawing.Point(0,250);
   grid.Columns.Add("Name","Application");grid.Columns.Add("Installed","Installed");grid.Columns.Add("Available","Available");grid.Columns.Add("Source","Source");grid.Columns.Add("Status","Status");
   grid.Columns[0].FillWeight=43;grid.Columns[1].FillWeight=14;grid.Columns[2].FillWeight=14;grid.Columns[3].FillWeight=16;grid.Columns[4].FillWeight=13;
   grid.Columns[0].SortMode=DataGridViewColumnSortMode.NotSortable;grid.Columns[1].SortMode=DataGridViewColumnSortMode.NotSortable;grid.Columns[2].SortMode=DataGridViewColumnSortMode.NotSortable;grid.Columns[3].SortMode=DataGridViewColumnSortMode.NotSortable;grid.Columns[4].SortMode=DataGridViewColumnSortMode.NotSortable;
   // The empty-state label sits inside the grid. It is centred horizontally with a left floor of
   // 40. Vertically it is placed at half the spare height, clamped to 10..72. Example: a client
   // height of 300 gives (300-118)/2 = 91, which is clamped to 72.
   var emptyState=new System.Windows.Forms.Label{Text=wingetAvailable?"⌕\n\nScan finds desktop applications with newer trusted winget versions.":"!\n\nWindows Package Manager was not detected.",AutoSize=false,Parent=grid,Location=new System.Drawing.Point(Math.Max(40,(grid.ClientSize.Width-500)/2),Math.Max(10,Math.Min(72,(grid.ClientSize.Height-118)/2))),Size=new System.Drawing.Size(500,118),ForeColor=Theme.Muted,Font=new System.Drawing.Font("Segoe UI Semibold",14.5F),TextAlign=System.Drawing.ContentAlignment.MiddleCenter};
   var install=Theme.CreateButton("Select an update",Theme.Button,System.Drawing.Color.White,180,38);install.Parent=page;install.Location=new System.Drawing.Point(width-180,page.ClientSize.Height-45);install.ForeColor=Theme.Muted;install.Enabled=false;
   var integrationNote=new System.Windows.Forms.LinkLabel{Text="Integrated update engine • no command windows or external updater",Parent=page,Location=new System.Drawing.Point(2,page.ClientSize.Height-35),Size=new System.Drawing.Size(360,24),ForeColor=Theme.Muted,LinkColor=Theme.Primary,Font=Theme.UiSmall};
   // Repeats the layout arithmetic of the build step for the new size. This keeps the scan button,
   // install button, progress track and empty-state label anchored to the right and bottom edges.
   page.Resize+=delegate{int usable=GetWorkspaceWidth(page);summary.Width=usable;scan.Location=new System.Drawing.Point(usable-scan.Width-22,29);grid.Size=new System.Drawing.Size(usable,Math.Max(140,page.ClientSize.Height-330));install.Location=new System.Drawing.Point(Math.Max(0,usable-install.Width),page.ClientSize.Height-45);progressTrack.Width=Math.Max(160,scan.Left-progressTrack.Left-22);integrationNote.Location=new System.Drawing.Point(2,page.ClientSize.Height-35);int emptyY=Math.Max(10,Math.Min(72,(grid.ClientSize.Height-emptyState.Height)/2));emptyState.Location=new System.Drawing.Point(Math.Max(40,(grid.ClientSize.Width-emptyState.Width)/2),emptyY);};
   // Install state shared by the handlers below. The token source exists only while an install
   // runs, and progressPosition drives the pulse animation.
   System.Threading.CancellationTokenSource installCancellation=null;bool installing=false;int progressPosition=0;var progressTimer=new System.Windows.Forms.Timer{Interval=20};
   // Each 20 ms tick moves the pulse 9 pixels. Taking the modulo over track width plus pulse width
   // makes the pulse slide in from beyond the left edge and wrap. Example: track 400 and pulse 110
   // give travel 510; position 0 gives Left -110, 255 gives 145, and 510 wraps back to -110.
   progressTimer.Tick+=delegate{progressPosition+=9;int travel=Math.Max(1,progressTrack.ClientSize.Width+progressPulse.Width);progressPulse.Left=(progressPosition%travel)-progressPulse.Width;};
   // On disposal a running install is asked to cancel and the timer is stopped and released, so no
   // later tick touches disposed controls.
   page.Disposed+=delegate{if(installCancellation!=null)installCancellation.Cancel();progressTimer.Stop();progressTimer.Dispose();};
   // Sets the install button from the current state. During an install it becomes an enabled
   // cancel button. Otherwise it is enabled only when the selected row's Tag is a
   // SoftwareUpdateInfo.
   Action refreshInstall=delegate{
    if(installing){
     install.Enabled=true;install.Text="Cancel update";install.BackColor=Theme.Danger;install.ForeColor=System.Drawing.Color.White;
     return;
    }
    var selected=grid.SelectedRows.Count==0?null:grid.SelectedRows[0].Tag as SoftwareUpdateInfo;
    install.Enabled=selected!=null;install.Text=selected==null?"Select an update":"Install selected";
    install.BackColor=selected==null?Theme.Button:Theme.Cyan;
    install.ForeColor=selected==null?Theme.Muted:System.Drawing.Color.White;
   };
   grid.SelectionChanged+=delegate{refreshInstall();};
   Action<System.Collections.Generic.IList<SoftwareUpdateInfo>> renderSoftwareUpdates=delegate(System.Collections.Generic.IList<SoftwareUpdateInfo> updates){
    // A null list, or a call that arrives after the page is gone, leaves the grid unchanged.
    if(page.IsDisposed||updates==null) return;
    grid.Rows.Clear();
    foreach(var update in updates){
     int index=grid.Rows.Add(update.Name,update.InstalledVersion,update.AvailableVersion,update.Source,"Ready");
     // The row Tag carries the update object that installSelected reads back.
     grid.Rows[index].Tag=update;
    }
    updateMetric.Text=updates.Count.ToString("N0");
    status.Text=updates.Count==0?"Installed applications are up to date":updates.Count.ToString("N0")+" reviewed updates available";
    emptyState.Text=updates.Count==0?"✓\n\nNo application updates were reported by Windows Package Manager.":"⇧\n\nSelect a reviewed application update below.";
    emptyState.Visible=updates.Count==0;
    // Clearing the selection means no update is preselected, so the install button stays disabled
    // until the user picks a row.
    grid.ClearSelection();refreshInstall();
   };
   scan.Click+=async delegate{
    // Old rows are cleared before the query so a stale update cannot be installed during the scan.
    scan.Enabled=false;scan.Text="Scanning…";status.Text="Comparing installed apps with the winget catalog…";grid.Rows.Clear();emptyState.Visible=false;
    // The winget query runs off the UI thread with CancellationToken.None and the page's scan
    // timeout. The result is cached in _lastSoftwareReview so a later visibility change can redraw
    // it without a new scan.
    try{var updates=await System.Threading.Tasks.Task.Run(()=>SystemToolsService.GetSoftwareUpdates(System.Threading.CancellationToken.None,SoftwareScanTimeoutMs));
     _lastSoftwareReview=updates;
     renderSoftwareUpdates(updates);
     ShowCompletion("Software scan complete",updates.Count==0?"Every catalogued application is up to date.":updates.Count.ToString("N0")+" trusted updates are ready for review.");
    }catch(System.Exception error){status.Text="Application scan unavailable";emptyState.Visible=true;ShowError(error.Message);}
    finally {scan.Enabled=true;scan.Text="Scan again";}
   };
   // Shared by the install button and row double-click. A call while an install runs requests
   // cancellation instead of starting a second install. Otherwise it installs the selected row's
   // update after the user confirms.
   Func<System.Threading.Tasks.Task> installSelected=async delegate{
    if(installing){
     if(installCancellation!=null)installCancellation.Cancel();
     // The button stays disabled until the running install ends and the finally block resets it.
     status.Text="Cancelling the in-app update safely…";install.Enabled=false;
     return;
    }
    if(grid.SelectedRows.Count==0)return;
    var row=grid.SelectedRows[0];
    var update=row.Tag as SoftwareUpdateInfo;
    // Rows whose Tag is not a SoftwareUpdateInfo are ignored.
    if(update==null) return;
    if(!ConfirmDialog.Confirm(this,"Software updater",
      "Install "+update.Name+"?",
      "PC Booster Pro will run Windows Package Manager silently in the background and keep progress inside this window while updating from "+
      update.InstalledVersion+" to "+update.AvailableVersion+". Windows may show UAC only if the trusted installer requires administrator approval.",
      "Install in app",Theme.Primary))return;
    // A fresh token source is made for each install; the finally block disposes and clears it.
    installing=true;installCancellation=new System.Threading.CancellationTokenSource();
    // The grid and scan button are locked so the row captured above stays the one being installed,
    // and no scan can clear it.
    grid.Enabled=false;scan.Enabled=false;progressTrack.Visible=true;progressPosition=0;progressTimer.Start();
    row.Cells[4].Value="Installing…";row.Cells[4].Style.ForeColor=Theme.Primary;
    status.Text="Preparing "+update.Name+" inside PC Booster Pro…";refreshInstall();
    // Progress messages arrive on the worker thread, so they are marshalled with BeginInvoke. A
    // message is dropped once the page is disposed, or when the form has no window handle yet,
    // since BeginInvoke needs one.
    Action<string> report=message=>{
     if(page.IsDisposed||!IsHandleCreated)return;
     BeginInvoke((MethodInvoker)(()=>{if(!page.IsDisposed)status.Text=message;}));
    };
    var token=installCancellation.Token;
    try{
     var result=await System.Threading.Tasks.Task.Run(()=>SystemToolsService.InstallSoftwareUpdate(update,report,token));
     // If the page closed during the install, no control is touched; the finally block skips its
     // cleanup as well.
     if(page.IsDisposed)return;
     if(result.Success){
      row.Cells[1].Value=update.AvailableVersion;row.Cells[4].Value="Installed";row.Cells[4].Style.ForeColor=Theme.Success;
      // Lowers the displayed count by parsing its text with the commas removed. Example: "1,204"
      // becomes 1204 and is shown as "1,203". A dash or any other non-number leaves the label as
      // it is, and the count never goes below zero.
      int pending;if(int.TryParse(updateMetric.Text.Replace(",",string.Empty),out pending))updateMetric.Text=Math.Max(0,pending-1).ToString("N0");
      status.Text=update.Name+" updated successfully • no command window was opened";
      ShowCompletion("Update installed",update.Name+" is now on version "+update.AvailableVersion+".");
     } else if(result.Cancelled){
      row.Cells[4].Value="Cancelled";row.Cells[4].Style.ForeColor=Theme.Muted;
      status.Text="Update cancelled • no application changes were confirmed";
      ShowCompletion("Update cancelled",update.Name+" remains available to install when you are ready.",CompletionKind.Information);
     } else {
      row.Cells[4].Value="Failed";row.Cells[4].Style.ForeColor=Theme.Danger;
      status.Text="Update could not complete • review the error and try again";
      ShowError(result.Message);
     }
    } catch(Exception error){
     if(!page.IsDisposed){
      row.Cells[4].Value="Failed";row.Cells[4].Style.ForeColor=Theme.Danger;status.Text="Update could not complete";
      ShowError(error.Message);
     }
    } finally {
     // Cleanup runs only while the page exists. Scan is re-enabled only when winget was found at
     // build time. Resetting installing before refreshInstall turns the cancel button back into
     // the install button.
     if(!page.IsDisposed){
      progressTimer.Stop();progressTrack.Visible=false;grid.Enabled=true;scan.Enabled=wingetAvailable;
      installing=false;
      if(installCancellation!=null)installCancellation.Dispose();
      installCancellation=null;
      refreshInstall();
     }
    }
   };
   install.Click+=async delegate{
    await installSelected();
   };
   // Double-clicks on the header row (index -1) are ignored.
   grid.CellDoubleClick+=async delegate(object sender,System.Windows.Forms.DataGridViewCellEventArgs args){
    if(args.RowIndex>=0)await installSelected();
   };
   // When winget is present the link only explains the integration. Without winget it opens the
   // Windows installed-apps settings page, and a failure to open that page is shown as an error.
   integrationNote.LinkClicked+=delegate{
    if(wingetAvailable)ShowCompletion("Fully integrated","Scans, downloads, progress and results stay inside PC Booster Pro.",CompletionKind.Information);
    else {try{OpenUri(SystemToolsService.GetInstalledAppsSettingsUri());}catch(System.Exception error){ShowError(error.Message);}}
   };
   // On each visibility change of an idle page, cached results are redrawn, or a first scan starts
   // when there are none. A disabled scan button means a scan is running or winget is absent, and
   // then nothing happens.
   page.VisibleChanged+=delegate{
    if(page.IsDisposed||installing||!scan.Enabled)return;
    if(_lastSoftwareReview!=null)renderSoftwareUpdates(_lastSoftwareReview);else scan.PerformClick();
   };
   return page;
  }
  /// <summary>
  /// Builds the Driver Manager page. One grid holds both Windows Update driver updates and devices
  /// that report missing or problem drivers. An optional vendor-source scan is offered, and whether
  /// it is enabled is read once from DriverUpdateService.
  /// </summary>
  System.Windows.Forms.Panel CreateDriverPage(){
   var page=new System.Windows.Forms.Panel{Dock=DockStyle.Fill,BackColor=Theme.Window,AutoScroll=true};
   int width=GetWorkspaceWidth(page);bool vendorSourcesEnabled=DriverUpdateService.VendorSourcesEnabled;
   new System.Windows.Forms.Label{Text="Driver Manager",Parent=page,Location=new System.Drawing.Point(32,24),Size=new System.Drawing.Size(380,36),ForeColor=Theme.Ink,Font=new System.Drawing.Font("Segoe UI Semibold",24F)};
   new System.Windows.Forms.Label{Text="Scan for missing hardware drivers and verify signed updates before installing one officially.",Parent=page,Location=new System.Drawing.Point(34,66),Size=new System.Drawing.Size(670,25),ForeColor=Theme.Muted,Font=Theme.Ui};
   var summary=new CardPanel{Parent=page,Location=new System.Drawing.Point(0,112),Size=new System.Drawing.Size(width,132)};
   new System.Windows.Forms.Label{Text="Driver health",Parent=summary,Location=new System.Drawing.Point(24,15),Size=new System.Drawing.Size(220,24),ForeColor=Theme.Ink,Font=Theme.UiSemibold};
   // Adds four metric panels at 202-pixel steps across the summary card.
   SummaryMetric(summary,0,"Signed updates","—",width);SummaryMetric(summary,202,"Device classes","—",width);SummaryMetric(summary,404,"Manufacturers","—",width);SummaryMetric(summary,606,"Missing/problem","—",width);
   // The metric labels are found by position. The last four controls of the summary are the panels
   // just added, in order, and the value label is the second control of each. This lookup must run
   // before the scan button joins the summary, because that would shift these indices.
   var signedMetric=((System.Windows.Forms.Panel)summary.Controls[summary.Controls.Count-4]).Controls[1] as System.Windows.Forms.Label;var classMetric=((System.Windows.Forms.Panel)summary.Controls[summary.Controls.Count-3]).Controls[1] as System.Windows.Forms.Label;
   var manufacturerMetric=((System.Windows.Forms.Panel)summary.Controls[summary.Controls.Count-2]).Controls[1] as System.Windows.Forms.Label;var missingMetric=((System.Windows.Forms.Panel)summary.Controls[summary.Controls.Count-1]).Controls[1] as System.Windows.Forms.Label;
   var scan=Theme.CreateButton("Scan devices",Theme.Cyan,System.Drawing.Color.White,140,42);scan.Parent=summary;scan.Location=new System.Drawing.Point(width-164,29);
   var progressTrack=new System.Windows.Forms.Panel{Parent=summary,Location=new System.Drawing.Point(24,84),Size=new System.Drawing.Size(Math.Max(160,scan.Left-48),2),BackColor=Theme.Line,Visible=false};
   var progressPulse=new System.Windows.Forms.Panel{Parent=progressTrack,Location=new System.Drawing.Point(0,0),Size=new System.Drawing.Size(110,2),BackColor=Theme.Primary};
   var sourceDivider=new System.Windows.Forms.Panel{Parent=page,Location=new System.Drawing.Point(0,245),Size=new System.Drawing.Size(width,1),BackColor=Theme.Line};
   var sourceCaption=new System.Windows.Forms.Label{Text="Update source",Parent=page,Location=new System.Drawing.Point(38,253),Size=new System.Drawing.Size(115,24),ForeColor=Theme.Ink,Font=Theme.UiSemibold};
   // Text describing the vendor driver sources; each scan refreshes it.
   var source=new System.Windows.Forms.Label{Text=VendorDriverSourceCatalog.Describe(),Parent=page,Location=new System.Drawing.Point(145,253),Size=new System.Drawing.Size(Math.Max(180,width-390),24),ForeColor=Theme.Muted,Font=Theme.Ui};
   var vendorSources=new System.Windows.Forms.Button{Text=vendorSourcesEnabled?"Download vendor drivers":"Windows Update only",Parent=page,Location=new System.Drawing.Point(Math.Max(0,width-210),250),Size=new System.Drawing.Size(210,38),FlatStyle=FlatStyle.Flat,Font=Theme.UiSemibold,BackColor=Theme.Primary,ForeColor=System.Drawing.Color.White,Cursor=System.Windows.Forms.Cursors.Hand,UseVisualStyleBackColor=false};
   vendorSources.FlatAppearance.BorderSize=0;vendorSources.FlatAppearance.MouseOverBackColor=System.Drawing.Color.FromArgb(0,137,197);
   var status=new System.Windows.Forms.Label{Text="Click scan to review missing or updated drivers",Parent=page,Location=new System.Drawing.Point(38,316),Size=new System.Drawing.Size(Math.Max(240,width-280),24),ForeColor=Theme.Muted,Font=Theme.Ui};
   // The grid leaves 376 pixels for the controls above and below it, with a minimum height of 150.
   var grid=CreateGrid();grid.Size=new System.Drawing.Size(width,Math.Max(150,page.ClientSize.Height-376));grid.Parent=page;grid.Location=new System.Drawing.Point(0,350);
   grid.Columns.Add("Device","Device");grid.Columns.Add("Maker","Manufacturer");grid.Columns.Add("Type","Type");grid.Columns.Add("Version","Version");grid.Columns.Add("Signature","Origin");grid.Columns.Add("Status","Status");
   grid.Columns[0].FillWeight=28;grid.Columns[1].FillWeight=15;grid.Columns[2].FillWeight=14;grid.Columns[3].FillWeight=10;grid.Columns[4].FillWeight=14;grid.Columns[5].FillWeight=19;
   foreach(System.Windows.Forms.DataGridViewColumn column in grid.Columns) column.SortMode=DataGridViewColumnSortMode.NotSortable;
   // Same centring rule as the software page, but with a 132-pixel label and a vertical clamp of
   // 10..78.
   var emptyState=new System.Windows.Forms.Label{Text="⌁\n\nScan checks missing hardware, Windows Update drivers and optional authenticated vendor sources.",AutoSize=false,Parent=grid,Location=new System.Drawing.Point(Math.Max(40,(grid.ClientSize.Width-500)/2),Math.Max(10,Math.Min(78,(grid.ClientSize.Height-132)/2))),Size=new System.Drawing.Size(500,132),ForeColor=Theme.Muted,Font=new System.Drawing.Font("Segoe UI Semibold",14.5F),TextAlign=System.Drawing.ContentAlignment.MiddleCenter};
   // Comparisons are done by SortGridValues and marked handled, so the grid's default comparison
   // is not used.
   grid.SortCompare+=delegate(object sender,System.Windows.Forms.DataGridViewSortCompareEventArgs e){e.Handled=true;SortGridValues(grid,sender,e);};
   var review=Theme.CreateButton("Select a driver",Theme.Button,System.Drawing.Color.White,170,38);review.Parent=page;review.Location=new System.Drawing.Point(width-170,page.ClientSize.Height-45);review.ForeColor=Theme.Muted;review.Enabled=false;
   // Reapplies the build-time layout for the new size, including the source row's divider, label
   // width and vendor button.
   page.Resize+=delegate{int usable=GetWorkspaceWidth(page);summary.Width=usable;scan.Location=new System.Drawing.Point(usable-scan.Width-22,29);grid.Size=new System.Drawing.Size(usable,Math.Max(150,page.ClientSize.Height-376));review.Location=new System.Drawing.Point(Math.Max(0,usable-review.Width),page.ClientSize.Height-45);progressTrack.Width=Math.Max(160,scan.Left-progressTrack.Left-22);sourceDivider.Width=usable;source.Width=Math.Max(180,usable-390);vendorSources.Left=Math.Max(0,usable-vendorSources.Width);int emptyY=Math.Max(10,Math.Min(78,(grid.ClientSize.Height-emptyState.Height)/2));emptyState.Location=new System.Drawing.Point(Math.Max(40,(grid.ClientSize.Width-emptyState.Width)/2),emptyY);};
   WireDataGridKeyboard(grid);
   // Unlike the software page, no token source is kept here; a second install request while one
   // runs is ignored.
   bool installing=false;int progressPosition=0;var progressTimer=new System.Windows.Forms.Timer{Interval=20};
   progressTimer.Tick+=delegate{progressPosition+=9;int travel=Math.Max(1,progressTrack.ClientSize.Width+progressPulse.Width);progressPulse.Left=(progressPosition%travel)-progressPulse.Width;};
   page.Disposed+=delegate{progressTimer.Stop();progressTimer.Dispose();};
   // The review button is enabled only when the page is idle and a DriverUpdateInfo row is
   // selected. During an install it stays disabled but keeps the highlighted colours and the
   // "Installing selected…" text.
   Action refreshInstall=delegate{var selected=grid.SelectedRows.Count==0?null:grid.SelectedRows[0].Tag as DriverUpdateInfo;review.Enabled=!installing&&selected!=null;review.Text=installing?"Installing selected…":selected==null?"Select a driver":"Install selected in app";review.BackColor=review.Enabled||installing?Theme.Cyan:Theme.Button;review.ForeColor=review.Enabled||installing?System.Drawing.Color.White:Theme.Muted;};
   grid.SelectionChanged+=delegate{refreshInstall();};
   Action<System.Collections.Generic.IList<DriverUpdateInfo>,System.Collections.Generic.IList<DeviceDriverState>> renderDriverResults=delegate(System.Collections.Generic.IList<DriverUpdateInfo> updates,System.Collections.Generic.IList<DeviceDriverState> deviceProblems){
    // Both lists are required; if either is null the grid is left unchanged.
    if(page.IsDisposed||updates==null||deviceProblems==null) return;
    grid.Rows.Clear();
    foreach(var update in updates){
     // Falls back to the update title when the model name is blank.
     string model=string.IsNullOrWhiteSpace(update.Model)?update.Title:update.Model;
     int index=grid.Rows.Add(model,update.Manufacturer,update.DriverClass,update.Version,"Microsoft signed","Ready to install");
     grid.Rows[index].Cells[5].Style.ForeColor=Theme.Primary;grid.Rows[index].Tag=update;
    }
    // Problem devices are listed after the updates and tagged with their DeviceDriverState, so
    // installSelected treats them as manual-action rows.
    foreach(var problem in deviceProblems){
     int index=grid.Rows.Add(problem.Name,problem.Manufacturer,problem.DeviceClass,"—",problem.VendorSource,problem.Status);
     grid.Rows[index].Cells[5].Style.ForeColor=Theme.Danger;grid.Rows[index].Tag=problem;
    }
    // Only the missing/problem metric is set here; this delegate does not update the other three
    // summary labels.
    missingMetric.Text=deviceProblems.Count.ToString("N0");
    int total=updates.Count+deviceProblems.Count;
    status.Text=total==0?"All detected devices are up to date":updates.Count.ToString("N0")+" updates • "+deviceProblems.Count.ToString("N0")+" missing or problem drivers";
    grid.ClearSelection();refreshInstall();emptyState.Text=total==0?"✓\n\nNo missing drivers or signed driver updates were found.":"⌁\n\nSelect a reviewed signed driver or inspect the reported device problem below.";emptyState.Visible=total==0;
   };
   scan.Click+=async delegate{
    scan.Enabled=false;scan.Text="Scanning…";status.Text="Checking device health and searching Windows Update…";
    // The source description is read again so it reflects any change since the page was built.
    grid.Rows.Clear();source.Text=VendorDriverSourceCatalog.Describe();
    // The catalog scan and the device scan run one after the other on the same pool thread and
    // return as a named tuple.
    try{var result=await System.Threading.Tasks.Task.Run(()=>(Updates:DriverUpdateService.ScanMicrosoftCatalog(),DeviceProblems:DriverUpdateService.ScanDevicesNeedingDrivers(vendorSourcesEnabled)));
     renderDriverResults(result.Updates,result.DeviceProblems);
     ShowCompletion("Driver scan complete",result.Updates.Count.ToString("N0")+" updates and "+result.DeviceProblems.Count.ToString("N0")+" missing/problem drivers found.");
    }catch(System.Exception error){emptyState.Visible=true;status.Text="Driver scan unavailable";ShowError(error.Message);}
    finally {if(!page.IsDisposed){scan.Enabled=true;scan.Text="Scan again";}}
   };
   // Installs the selected Windows Update driver. A second request while an install runs is
   // ignored. A selected problem-device row instead shows the current status text as a
   // manual-action notice.
   Func<System.Threading.Tasks.Task> installSelected=async delegate{
    if(installing)return;
    if(grid.SelectedRows.Count==0)return;var row=grid.SelectedRows[0];
    var update=row.Tag as DriverUpdateInfo;if(update==null){ShowCompletion("Manual action required",status.Text,CompletionKind.Information);return;}
    if(!ConfirmDialog.Confirm(this,"Driver manager","Install "+update.Model+"?","This signed driver package will be downloaded from Windows Update, verified and installed with the official Code42 WUA API inside this window. Administrator approval appears only once, at the secure elevation handoff. Progress and the final result stay in PC Booster Pro; no command or PowerShell window is used.","Install in app",Theme.Primary))return;
    // Everything that could start another operation or change the selected row is locked while the
    // install runs.
    installing=true;grid.Enabled=false;scan.Enabled=false;vendorSources.Enabled=false;progressTrack.Visible=true;progressPosition=0;progressTimer.Start();
    row.Cells[5].Value="Installing…";row.Cells[5].Style.ForeColor=Theme.Primary;status.Text="Preparing secure driver installation…";refreshInstall();
    // Holds the last text written, so repeated progress messages can be dropped.
    string lastProgress="";
    // The worker reports from its own thread; the label is written on the UI thread.
    Action<string,int,int> report=delegate(string message,int completed,int total){
     if(page.IsDisposed||!IsHandleCreated)return;
     // A percentage suffix is added only when a positive total comes with a non-negative completed
     // value. Example: ("Downloading", 40, 100) gives "Downloading (40%)". Identical consecutive
     // texts are skipped so the UI thread is not flooded.
     string progress=total>0&&completed>=0?message+" ("+completed+"%)":message;
     if(string.Equals(progress,lastProgress,StringComparison.Ordinal))return;lastProgress=progress;
     BeginInvoke((MethodInvoker)(()=>{if(!page.IsDisposed)status.Text=progress;}));
    };
    try{
     // The installer's messages carry no counts, so they are passed as 0/0 and shown without a
     // percentage.
     var result=await System.Threading.Tasks.Task.Run(()=>DriverUpdateService.InstallElevated(update,message=>report(message,0,0)));
     if(!page.IsDisposed&&result.Success){
      row.Cells[5].Value="Installed";row.Cells[5].Style.ForeColor=Theme.Success;
      status.Text="Driver installed successfully inside PC Booster Pro using the official Windows Update API";scan.Enabled=true;
      ShowCompletion("Driver installed",update.Model+" installed in-app from the verified Windows Update package.");
     } else if(!page.IsDisposed){
      // A failure counts as cancelled when its message contains "cancel" in any letter case, such
      // as "Installation cancelled by user". Cancellations are shown as information rather than as
      // an error.
      bool cancelled=result.Message.IndexOf("cancel",StringComparison.OrdinalIgnoreCase)>=0;
      row.Cells[5].Value=cancelled?"Cancelled":"Failed";row.Cells[5].Style.ForeColor=cancelled?Theme.Muted:Theme.Danger;
      status.Text=cancelled?"Installation was cancelled safely; the in-app driver handoff did not complete.":"The driver handoff did not complete; review the reported error and try again.";
      scan.Enabled=true;
      if(cancelled)ShowCompletion("Installation cancelled",status.Text,CompletionKind.Information);
      else ShowError("The in-app driver installation did not complete. Try again after checking troubleshooting advice below:\n\n"+result.Message);
     }
    }catch(System.Exception error){
     if(!page.IsDisposed){
      row.Cells[5].Value="Failed";row.Cells[5].Style.ForeColor=Theme.Danger;status.Text="The in-app installation did not complete.";scan.Enabled=true;
      ShowError(error.Message+"\n\nTroubleshooting: scan devices, use the Windows Recovery Environment if startup is affected, check Device Manager for the active hardware ID, then contact the device manufacturer's verified source. Do not install unsigned legacy drivers.");
     }
    } finally {if(!page.IsDisposed){progressTimer.Stop();progressTrack.Visible=false;grid.Enabled=true;vendorSources.Enabled=vendorSourcesEnabled;installing=false;refreshInstall();}}
   };
   // Scans the vendor sources for the current device states and appends their offers to the rows
   // already in the grid; existing rows are not cleared first.
   vendorSources.Click+=async delegate{
    vendorSources.Enabled=false;status.Text="Checking official vendor catalogues…";
    Action<string,int,int> report=delegate(string message,int completed,int total){if(!page.IsDisposed&&IsHandleCreated)BeginInvoke((MethodInvoker)(()=>{if(!page.IsDisposed)status.Text=total>0&&completed>=0?message+" ("+completed+"%)":message;}));};
    try{
     var updates=await System.Threading.Tasks.Task.Run(()=>DriverUpdateService.ScanAvailableDriversAsync(DriverUpdateService.ScanDeviceStates(),true));
     bool hasUpdates=updates!=null&&updates.Count>0;
     grid.Columns[1].HeaderText="Manufacturer";
     if(grid.SortedColumn!=null&&grid.SortedColumn.Index>=2){grid.Sort(grid.Columns[0],System.ComponentModel.ListSortDirection.Ascending);}
     foreach(DataGridViewColumn column in grid.Columns)column.SortMode=hasUpdates?DataGridViewColumnSortMode.NotSortable:DataGridViewColumnSortMode.Automatic;
     emptyState.Text="⌁\n\nNo authenticated vendor package set reported a newer driver for this device.";
     status.Text=hasUpdates?updates.Count.ToString("N0")+" official vendor driver downloads ready":"No authenticated vendor driver update found";
     source.Text=VendorDriverSourceCatalog.Describe();foreach(var update in updates){
      // Vendor rows get their own origin and status texts, and each carries its offer as the row
      // Tag.
      int index=grid.Rows.Add(update.Model,update.Manufacturer,update.DriverClass,update.Version,"Vendor authenticated","Download & open vendor installer");
      grid.Rows[index].Cells[5].Style.ForeColor=Theme.Primary;grid.Rows[index].Tag=update;
     }
     // The empty state shows only when no rows remain, counting rows left from earlier scans. When
     // rows are present the grid is sorted by manufacturer.
     emptyState.Visible=grid.Rows.Count==0;if(grid.Rows.Count>0)grid.Sort(grid.Columns[1],System.ComponentModel.ListSortDirection.Ascending);
    }catch(System.Exception error){status.Text="Vendor source scan unavailable";ShowError(error.Message);}
    finally {
     if(!page.IsDisposed)
      vendorSources.Enabled=vendorSourcesEnabled;refreshInstall();
    }
   };
   // A double-click on a data row installs it. Exceptions are caught here because an async event
   // handler has no caller to observe them.
   grid.CellDoubleClick+=async delegate(object sender,System.Windows.Forms.DataGridViewCellEventArgs args){if(args.RowIndex>=0)try{await installSelected();}catch(System.Exception error){if(!page.IsDisposed)ShowError(error.Message);}};
   // Same idle check as the software page, but cached results are redrawn only when both the
   // driver cache and the device cache are set.
   page.VisibleChanged+=delegate{
    if(page.IsDisposed||installing||!scan.Enabled)return;
    if(_lastDriverReview!=null&&_lastDeviceReview!=null)renderDriverResults(_lastDriverReview,_lastDeviceReview);else scan.PerformClick();
   };
   return page;
  }
 }
}
