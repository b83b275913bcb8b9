/*
 * Builds three pages of the main window (Boost, Background Care and PC Health) and the card and
 * chip factories they use. Each builder creates its controls at fixed starting coordinates, then
 * attaches Resize handlers that re-place them from the current client width. Clicks are routed to
 * form members such as ApplyBoostButton_Click, RestoreButton_Click, OpenReviewPage and the
 * background scan methods. The Boost page assigns the _boostGauge and _boostStatus fields before
 * calling RefreshBoostDisplay. The health check stores its junk and software findings in
 * _lastJunkScan and _lastSoftwareReview, and the care page reads _previewMode to decide its labels
 * and whether its buttons act.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Stacks four Top-docked sections in a scrolling panel: the hero with the three boost
        /// buttons and gauge, a status strip with the restore button, four profile cards and a
        /// products card. In WinForms, Top-docked siblings are laid out from the back of the
        /// z-order, so each section added after the hero is brought to the front to dock below the
        /// ones before it. Without that call, the newest section would take the top edge instead.
        /// </summary>
        private Control BuildBoostPage()
        {
            var page = new Panel { BackColor = Theme.Canvas, AutoScroll = true };
            var hero = new HeroPanel { Dock = DockStyle.Top, Height = 318, Margin = new Padding(0, 0, 0, 18) };
            page.Controls.Add(hero);
            Label badge = Theme.CreateLabel("BOOST PC SPEED  •  FIRST-RUN HOME", new Font("Segoe UI Semibold", 9F), Color.FromArgb(93, 224, 211), true);
            badge.Location = new Point(35, 31);
            hero.Controls.Add(badge);
            Label title = Theme.CreateLabel("Feel the difference.\nBoost Windows in one click.", Theme.Title, Color.White, false);
            title.SetBounds(34, 60, 640, 82);
            hero.Controls.Add(title);
            Label subtitle = Theme.CreateLabel("Reduce visual and Start/taskbar overhead—without opening Windows settings.\nChoose balanced, maximum, or service-aware Ultra performance.", new Font("Segoe UI", 10.5F), Color.FromArgb(205, 220, 239), false);
            subtitle.SetBounds(37, 154, 620, 51);
            hero.Controls.Add(subtitle);
            Button apply = Theme.CreateButton("Apply Medium Boost", Theme.Cyan, Theme.Navy, 170, 48);
            apply.Name = "BoostMediumAction"; apply.Location = new Point(36, 235);
            // Each anonymous handler captures its own profile value, so all three buttons share
            // ApplyBoostButton_Click and differ only in the argument.
            apply.Click += delegate { ApplyBoostButton_Click(BoostProfile.Medium); };
            hero.Controls.Add(apply); Theme.Round(apply, 10);
            Button high = Theme.CreateButton("Apply High Boost", Color.White, Theme.Navy, 150, 48);
            high.Name = "BoostHighAction"; high.Location = new Point(218, 235);
            high.Click += delegate { ApplyBoostButton_Click(BoostProfile.High); };
            hero.Controls.Add(high); Theme.Round(high, 10);
            Button ultra = Theme.CreateButton("Apply Ultra Boost", Color.FromArgb(255, 190, 74), Theme.Navy, 160, 48);
            ultra.Name = "BoostUltraAction"; ultra.Location = new Point(380, 235);
            ultra.Click += delegate { ApplyBoostButton_Click(BoostProfile.Ultra); };
            hero.Controls.Add(ultra); Theme.Round(ultra, 10);
            Label recommended = Theme.CreateLabel("RECOMMENDED", new Font("Segoe UI Semibold", 7.5F), Color.FromArgb(116, 244, 228), true);
            // Sits at y=212, just above the Medium button at y=235, so it labels the leftmost
            // button as the recommended choice.
            recommended.Location = new Point(37, 212);
            hero.Controls.Add(recommended);
            // The field is assigned here so RefreshBoostDisplay, called at the end of this method,
            // has a gauge to update.
            _boostGauge = new OrbGauge { Bounds = new Rectangle(650, 43, 220, 220) };
            hero.Controls.Add(_boostGauge);
            // Keeps the gauge 270 px from the hero's right edge but never left of x=590, so it
            // cannot overlap the buttons. At a width of 1000 the gauge sits at x=730; at a width
            // of 800, 800-270=530 is raised to 590.
            hero.Resize += delegate { _boostGauge.Location = new Point(Math.Max(590, hero.ClientSize.Width - 270), 43); };

            Panel statusStrip = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.Transparent,
                Padding = new Padding(0, 14, 0, 8) };
            page.Controls.Add(statusStrip);
            statusStrip.BringToFront();
            // This also becomes a form field. With AutoSize off and AutoEllipsis on, longer status
            // text is cut to the 665 px box with an ellipsis instead of growing under the restore
            // button.
            _boostStatus = Theme.CreateLabel("Ready to optimize  •  A restore point for your preferences is saved automatically",
                Theme.UiSemibold, Theme.Success, true);
            _boostStatus.AutoSize = false; _boostStatus.AutoEllipsis = true;
            _boostStatus.SetBounds(5, 22, 665, 28);
            statusStrip.Controls.Add(_boostStatus);
            Button restore = Theme.CreateButton("Restore saved settings", Color.White, Theme.Primary, 178, 38);
            restore.Name="BoostRestoreAction"; restore.FlatAppearance.BorderSize=1; restore.FlatAppearance.BorderColor=Theme.Border;
            restore.Location=new Point(745,14); restore.Click += delegate { RestoreButton_Click(); };
            statusStrip.Controls.Add(restore); Theme.Round(restore, 9);
            // Pins the restore button 4 px inside the strip's right edge, and clamps it at x=0
            // when the strip is narrower than the button.
            statusStrip.Resize += delegate { restore.Location=new Point(Math.Max(0,statusStrip.ClientSize.Width-restore.Width-4),14); };

            // A single row with four 25% columns. Each info card docks Fill in its cell, so the
            // cards share the width equally and resize with the page.
            TableLayoutPanel profiles = new TableLayoutPanel { Dock = DockStyle.Top, Height = 205, ColumnCount = 4, RowCount = 1 };
            profiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            profiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            profiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            profiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            profiles.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            profiles.Padding = new Padding(0);
            Control shell = CreateInfoCard("01", "Medium boost", "Pinned + Recent hidden; All uses List. Search, Widgets/News and Task View off.", Theme.Cyan);
            shell.Name="BoostMediumShellCard"; profiles.Controls.Add(shell, 0, 0);
            profiles.Controls.Add(CreateInfoCard("02", "High boost", "Turns off every Windows visual-effect checkbox for maximum responsiveness.", Theme.Primary), 1, 0);
            profiles.Controls.Add(CreateInfoCard("03", "Ultra boost", "Adds a reviewed optional-service profile to High Boost. Windows approval is required.", Color.FromArgb(230, 151, 35)), 2, 0);
            profiles.Controls.Add(CreateInfoCard("↶", "Always reversible", "Visual, Start/taskbar and optional-service settings are saved before the first change.", Theme.Success), 3, 0);
            page.Controls.Add(profiles); profiles.BringToFront();

            CardPanel products = new CardPanel { Dock = DockStyle.Top, Height = 154, Margin = new Padding(0, 16, 0, 0), Padding = new Padding(14) };
            page.Controls.Add(products); products.BringToFront();
            Label heading = Theme.CreateLabel("More from raldaLia", Theme.H3, Theme.Ink, true);
            heading.Location = new Point(18, 14); products.Controls.Add(heading);
            Label productsCopy = Theme.CreateLabel("Business tools and cloud services built for growing teams", Theme.UiSmall, Theme.Muted, true);
            productsCopy.Location = new Point(214, 17); products.Controls.Add(productsCopy);
            Button talk = Theme.CreateButton("☎  Talk to us", Color.FromArgb(37, 211, 102), Color.White, 142, 36);
            talk.Name = "BoostTalkToUsAction";
            talk.Location = new Point(720, 10);
            // Opens a WhatsApp chat link with a prefilled message. Uri.EscapeDataString
            // percent-encodes the spaces and punctuation so the whole sentence survives as one
            // query value.
            talk.Click += delegate { OpenUri("https://wa.me/15550100199?text=" + Uri.EscapeDataString("Hello raldaLia, I would like to talk about your products and services.")); };
            products.Controls.Add(talk);
            Theme.Round(talk, 10);
            Button email = Theme.CreateButton("✉  Email us", Color.White, Theme.Primary, 116, 36);
            email.Name = "BoostEmailAction";
            email.FlatAppearance.BorderColor = Theme.Border;
            email.FlatAppearance.BorderSize = 1;
            email.Location = new Point(594, 10);
            // Subject and body are escaped separately and joined with a literal '&'. This keeps
            // the separator from being encoded and stops any '&' inside the text from splitting
            // the mailto query.
            email.Click += delegate {
                OpenUri("mailto:support@vendor.example?subject=" + Uri.EscapeDataString("raldaLia product inquiry") +
                    "&body=" + Uri.EscapeDataString("Hello raldaLia, I would like to know more about your products and services."));
            };
            products.Controls.Add(email);
            Theme.Round(email, 10);
            CardPanel uerp = CreateBoostProductChip(BrandAssets.UerpLogo, "uERP", "BoostProductUerpAction", "uERP");
            CardPanel uhrm = CreateBoostProductChip(BrandAssets.UhrmLogo, "uHRM", "BoostProductUhrmAction", "uHRM");
            CardPanel uwebmail = CreateBoostProductChip(BrandAssets.UwebmailLogo, "uWebmail", "BoostProductUwebmailAction", "uWebmail");
            CardPanel um365 = CreateBoostProductChip(BrandAssets.Um365Logo, "uM365 Migration", "BoostProductUm365Action", "Microsoft 365 migration");
            // A null logo makes the chip draw a text glyph on a colored square instead of a
            // picture.
            CardPanel upharma = CreateBoostProductChip(null, "uPharma Cloud", "BoostProductUpharmaAction", "uPharma Cloud");
            products.Controls.Add(uerp); products.Controls.Add(uhrm); products.Controls.Add(uwebmail); products.Controls.Add(um365); products.Controls.Add(upharma);
            // Lays out the five chips in one row, the two buttons on the right and the caption
            // between them, all from the card's current width.
            products.Resize += delegate {
                int min = 130, gap = 8, available = products.ClientSize.Width - 52;
                // Each chip gets a fifth of the width minus 52 px, with a floor of 130. For a
                // client width of 902: available is 850, width is 170, and the chips start at
                // x=10, 188, 366, 544 and 722, so the last one ends at 892.
                int width = Math.Max(min, available / 5);
                CardPanel[] cards = new CardPanel[] { uerp, uhrm, uwebmail, um365, upharma };
                for (int i = 0; i < cards.Length; i++) cards[i].SetBounds(10 + i * (width + gap), 54, width, 86);
                // The talk button hugs the right edge 14 px in, but never moves left of x=600. The
                // email button stays 8 px left of it with a floor of 470. The caption stops 14 px
                // before the email button, keeping at least 150 px.
                talk.Location = new Point(Math.Max(600, products.ClientSize.Width - talk.Width - 14), 9);
                email.Location = new Point(Math.Max(470, talk.Left - email.Width - 8), 9);
                productsCopy.Width = Math.Max(150, email.Left - productsCopy.Left - 14);
            };
            // A zero width forces no horizontal scrolling. The 757 px height makes the page's
            // AutoScroll show a vertical bar once the visible area is shorter than that.
            page.AutoScrollMinSize = new Size(0,757);
            // Runs only after both _boostGauge and _boostStatus have been created above.
            RefreshBoostDisplay();
            return page;
        }

        /// <summary>
        /// Builds one product chip: an icon, a title and a link. The link's Name is actionName, and
        /// clicking it opens a chat whose prefilled text ends with inquiryTopic. For example,
        /// "Microsoft 365 migration" yields "…know more about Microsoft 365 migration.", which is
        /// then escaped into the link's query value.
        /// </summary>
        private CardPanel CreateBoostProductChip(Image logo, string title, string actionName, string inquiryTopic)
        {
            CardPanel chip = new CardPanel(); chip.Radius = 11; chip.BackColor = Color.FromArgb(248,251,255);
            Control icon;
            if (logo != null) icon = new PictureBox { Image=logo, SizeMode=PictureBoxSizeMode.Zoom, BackColor=Color.White };
            else { icon = Theme.CreateLabel("✚", new Font("Segoe UI Symbol",15F,FontStyle.Bold), Color.White, false); ((Label)icon).TextAlign=ContentAlignment.MiddleCenter; icon.BackColor=Theme.Success; }
            icon.SetBounds(10,12,34,34); chip.Controls.Add(icon); Theme.Round(icon,8);
            Label heading = Theme.CreateLabel(title, new Font("Segoe UI Semibold",9F), Theme.Ink, false);
            heading.SetBounds(50,10,104,38); chip.Controls.Add(heading);
            LinkLabel ask = new LinkLabel { Name = actionName, Text = "Ask on WhatsApp  →", Font=new Font("Segoe UI Semibold",8F), LinkColor=Theme.Success, ActiveLinkColor=Color.FromArgb(18,138,76) };
            ask.SetBounds(10,56,142,20);
            ask.LinkClicked += delegate { string msg="Hello raldaLia, I would like to know more about "+inquiryTopic+"."; OpenUri("https://wa.me/15550100199?text="+Uri.EscapeDataString(msg)); };
            chip.Controls.Add(ask);
            // Stretches the title and the link to the chip's width, keeping minimums of 60 and 110
            // px so narrow chips still show some text.
            chip.Resize += delegate { heading.Width=Math.Max(60,chip.ClientSize.Width-heading.Left-8); ask.Width=Math.Max(110,chip.ClientSize.Width-18); };
            return chip;
        }

        /// <summary>
        /// Builds the care page below the standard header, starting at y=126. The startup and pause
        /// button captions are chosen from BackgroundCareService state when the page is built. In
        /// preview mode they are fixed to "Startup on" and "Pause 24 hours", and both handlers
        /// return at once.
        /// </summary>
        private Control BuildBackgroundCarePage()
        {
            Panel page = CreateStandardPage("BACKGROUND CARE", "Quiet checks. Useful suggestions.",
                "PC Booster Pro stays in the notification area and checks at most every 12 hours. It only alerts when something is actionable, and never changes Windows without your approval.");
            CardPanel controlBar = new CardPanel { Bounds = new Rectangle(0,126,880,96), Anchor=AnchorStyles.Top|AnchorStyles.Left };
            page.Controls.Add(controlBar);
            Label active = Theme.CreateLabel("●  Quiet protection is active", Theme.H3, Theme.Success, false);
            active.Name="CareStatus"; active.Bounds=new Rectangle(22,18,420,26); active.AutoEllipsis = true;
            controlBar.Controls.Add(active);
            Label lastScan=Theme.CreateLabel(_previewMode ? "Not scanned yet" : BackgroundCareService.LastScanDisplay, Theme.UiSmall, Theme.Muted, true); lastScan.Name="CareLastScan"; lastScan.Location=new Point(24,53); controlBar.Controls.Add(lastScan);
            Button startup=Theme.CreateButton(_previewMode || BackgroundCareService.StartupEnabled ? "Startup on" : "Startup off", Color.White, Theme.Primary, 118, 36);
            startup.Name="CareStartupAction"; startup.FlatAppearance.BorderColor=Theme.Border; startup.FlatAppearance.BorderSize=1; startup.Location=new Point(470,31); controlBar.Controls.Add(startup); Theme.Round(startup,9);
            Button pause=Theme.CreateButton(!_previewMode && BackgroundCareService.SuggestionsPaused ? "Resume suggestions" : "Pause 24 hours", Color.White, Theme.Primary, 142, 36);
            pause.Name="CarePauseAction"; pause.FlatAppearance.BorderColor=Theme.Border; pause.FlatAppearance.BorderSize=1; pause.Location=new Point(598,31); controlBar.Controls.Add(pause); Theme.Round(pause,9);
            Button scan=Theme.CreateButton("Scan now", Theme.Primary, Color.White, 118, 42); scan.Name="CareScanAction"; scan.Location=new Point(744,28); controlBar.Controls.Add(scan); Theme.Round(scan,9);
            CardPanel junk = CreateCareCard("◇","Junk and temporary data","Waiting","Suggest cleanup only above 512 MB.","Review cleanup","CareJunkValue","CareJunkReviewAction",Theme.Cyan,"clean");
            CardPanel software = CreateCareCard("⇧","Software updates","Waiting","Checks trusted package updates.","Review software","CareSoftwareValue","CareSoftwareReviewAction",Theme.Primary,"software");
            CardPanel drivers = CreateCareCard("↻","Drivers and devices","Waiting","Checks signed matches and device problems.","Review drivers","CareDriverValue","CareDriverReviewAction",Color.FromArgb(116,86,214),"updates");
            CardPanel boost = CreateCareCard("⚡","Boost readiness","Waiting","Suggests a boost only when visual overhead is detected.","Review boost","CareBoostValue","CareBoostReviewAction",Theme.Success,"boost");
            page.Controls.Add(junk); page.Controls.Add(software); page.Controls.Add(drivers); page.Controls.Add(boost);
            // RefreshCareSettings runs whether or not the toggle threw. A failure is reported
            // through ShowError and does not skip the refresh.
            startup.Click += delegate { if(_previewMode)return; try{BackgroundCareService.SetStartupEnabled(!BackgroundCareService.StartupEnabled);}catch(Exception error){ShowError(error.Message);} RefreshCareSettings(); };
            // The completion message reads SuggestionsPaused after the toggle, so its title and
            // text describe the new state. Pausing gives "Suggestions paused"; resuming gives
            // "Suggestions resumed".
            pause.Click += delegate { if(_previewMode)return; if(BackgroundCareService.SuggestionsPaused)BackgroundCareService.ResumeSuggestions(); else BackgroundCareService.PauseSuggestions(TimeSpan.FromHours(24)); RefreshCareSettings(); ShowCompletion(BackgroundCareService.SuggestionsPaused ? "Suggestions paused" : "Suggestions resumed", BackgroundCareService.SuggestionsPaused ? "Background checks continue quietly, but notifications are paused for 24 hours." : "Useful background suggestions are active again.", CompletionKind.Information); };
            // One button serves as both start and stop. The _backgroundScanRunning flag decides
            // which one a click does.
            scan.Click += delegate { if (_backgroundScanRunning) StopBackgroundScan(); else StartBackgroundScan(true); };
            // Places the buttons right to left: scan 20 px from the edge, then pause and startup
            // each 8 px further left. The status text fills the space up to 18 px before startup,
            // with a floor of 220. The four cards form a 2×2 grid with a 14 px gap; a width of 880
            // gives 433 px columns, with the second column at x=447.
            page.Resize += delegate { int width=GetWorkspaceWidth(page); controlBar.Width=width; scan.Location=new Point(width-scan.Width-20,27); pause.Location=new Point(scan.Left-pause.Width-8,30); startup.Location=new Point(pause.Left-startup.Width-8,30); active.Width=Math.Max(220,startup.Left-active.Left-18); lastScan.Width=active.Width; int columnWidth=Math.Max(320,(width-14)/2); junk.SetBounds(0,238,columnWidth,116); software.SetBounds(columnWidth+14,238,columnWidth,116); drivers.SetBounds(0,368,columnWidth,116); boost.SetBounds(columnWidth+14,368,columnWidth,116); };
            return page;
        }

        /// <summary>
        /// Builds one care card. Only the card is returned, so the value label (named valueName,
        /// starting as the value text) and the review button (named actionName) can be reached only
        /// by those Names. The page argument is the key the button passes to OpenReviewPage.
        /// </summary>
        private CardPanel CreateCareCard(string glyph, string title, string value, string description, string actionText, string valueName, string actionName, Color color, string page)
        {
            CardPanel card=new CardPanel { Radius=13 };
            Label icon=Theme.CreateLabel(glyph,new Font("Segoe UI Semibold",16F),color,false); icon.TextAlign=ContentAlignment.MiddleCenter; icon.BackColor=Color.FromArgb(240,246,255); icon.SetBounds(16,16,38,38); card.Controls.Add(icon); Theme.Round(icon,9);
            Label titleLabel=Theme.CreateLabel(title,Theme.H3,Theme.Ink,true); titleLabel.Location=new Point(66,13); card.Controls.Add(titleLabel);
            Label valueLabel=Theme.CreateLabel(value,new Font("Segoe UI Semibold",14F),color,true); valueLabel.Name=valueName; valueLabel.Location=new Point(66,43); card.Controls.Add(valueLabel);
            Label copy=Theme.CreateLabel(description,Theme.UiSmall,Theme.Muted,false); copy.SetBounds(18,78,260,30); card.Controls.Add(copy);
            Button review=Theme.CreateButton(actionText, Color.White, color, 126, 34); review.Name=actionName; review.FlatAppearance.BorderColor=Theme.Border; review.FlatAppearance.BorderSize=1; review.Location=new Point(292,62); review.Click+=delegate { OpenReviewPage(page); }; card.Controls.Add(review); Theme.Round(review,8);
            // Keeps the review button 14 px from the right edge, but not left of x=160. The
            // description stops 12 px before the button, keeping at least 130 px.
            card.Resize += delegate { review.Location=new Point(Math.Max(160,card.ClientSize.Width-review.Width-14),61); copy.Width=Math.Max(130,review.Left-copy.Left-12); };
            return card;
        }

        /// <summary>
        /// Builds the health page: an action bar with the Analyze button and four result cards. The
        /// cards' value, text and button controls come back through out parameters, so the Analyze
        /// handler can write results into them and wire their clicks directly.
        /// </summary>
        private Control BuildHealthPage()
        {
            Panel page=CreateStandardPage("PC HEALTH CHECK", "One scan. Four clear answers.",
                "Review privacy, reclaimable space, startup load and update readiness together. Analysis never changes Windows by itself.");
            CardPanel actionBar=new CardPanel { Bounds=new Rectangle(0,126,880,74), Anchor=AnchorStyles.Top|AnchorStyles.Left };
            page.Controls.Add(actionBar);
            Label requirement=Theme.CreateLabel("Ready for a private, local health check", Theme.UiSemibold, Theme.Ink, true);
            requirement.SetBounds(22,25,560,24); actionBar.Controls.Add(requirement);
            Button analyze=Theme.CreateButton("Analyze this PC", Theme.Primary, Color.White, 158, 42);
            analyze.Name="HealthAnalyzeAction"; analyze.Location=new Point(698,16); actionBar.Controls.Add(analyze); Theme.Round(analyze,9);

            CardPanel privacy=CreateHealthCard("P","Privacy","Browser traces remain under your control.","Review privacy",Theme.Cyan, "HealthPrivacyAction", out var privacyValue, out var privacyCopy, out var privacyReview);
            CardPanel space=CreateHealthCard("S","Space","Find safe cache and temporary files.","Review cleanup",Theme.Primary, "HealthSpaceAction", out var spaceValue, out var spaceCopy, out var spaceReview);
            CardPanel speed=CreateHealthCard("F","Speed","See what launches with Windows.","Review startup",Theme.Success, "HealthSpeedAction", out var speedValue, out var speedCopy, out var speedReview);
            CardPanel security=CreateHealthCard("U","Security","Review application and signed driver updates.","Review updates",Color.FromArgb(116,86,214), "HealthSecurityAction", out var securityValue, out var securityCopy, out var securityReview);
            page.Controls.Add(privacy); page.Controls.Add(space); page.Controls.Add(speed); page.Controls.Add(security);

            // Privacy and Space both open the "clean" review, because both results come from the
            // same junk scan.
            privacyReview.Click+=delegate { OpenReviewPage("clean"); }; spaceReview.Click+=delegate { OpenReviewPage("clean"); };
            speedReview.Click+=delegate { OpenReviewPage("startup"); }; securityReview.Click+=delegate { OpenReviewPage("software"); };
            // The button is disabled for the whole run, so a second click cannot start an
            // overlapping check. The finally block re-enables it even after an error. Each await
            // resumes on the WinForms UI context, so the label writes below happen on the UI
            // thread.
            analyze.Click+=async delegate {
                analyze.Enabled=false; requirement.Text="Checking privacy, space, startup and updates…";
                try
                {
                    // The four checks run one after another, and an exception in any of them skips
                    // the rest. No card label is written until all four have returned, so a failed
                    // run leaves the previous results on screen. Findings are kept for the Review
                    // buttons.
                    JunkScanResult cleanup=await Task.Run(delegate { return JunkCleanerService.Scan(); }); _lastJunkScan=cleanup;
                    List<StartupEntryInfo> startup=await Task.Run(delegate { return SystemToolsService.GetStartupItems(); });
                    // Software updates are queried only when HasWinget reports it present;
                    // otherwise the list is empty and adds nothing to the update count.
                    // CancellationToken.None means this run cannot be cancelled from the page.
                    List<SoftwareUpdateInfo> software=await Task.Run(delegate { return SystemToolsService.HasWinget() ? SystemToolsService.GetSoftwareUpdates(CancellationToken.None, 28000) : new List<SoftwareUpdateInfo>(); }); _lastSoftwareReview=software;
                    // The driver scan is already asynchronous, so it is awaited directly rather
                    // than wrapped in Task.Run.
                    List<DriverUpdateInfo> drivers=await DriverUpdateService.ScanAvailableDriversAsync();
                    // Privacy items are the ones the scan lists unchecked under a "(privacy)"
                    // category; reclaimable space counts only the checked items.
                    int privacyCount=cleanup.Items.Count(delegate(JunkFileItem item){return item.Category.IndexOf("privacy", StringComparison.OrdinalIgnoreCase)>=0;});
                    // An empty scan, or one with nothing selected, sums to 0. That shows the
                    // formatted zero value and the "Nothing safe to remove" text.
                    long safeBytes=cleanup.Items.Where(delegate(JunkFileItem item){return item.Selected;}).Sum(delegate(JunkFileItem item){return item.Size;});
                    // Pluralizes by count: 0 gives "Privacy history is clear.", 1 gives "1 privacy
                    // trace to review", and 3 gives "3 privacy traces to review".
                    privacyCopy.Text=privacyCount==0?"Privacy history is clear.":privacyCount + (privacyCount==1?" privacy trace to review":" privacy traces to review");
                    privacyValue.Text=privacyCount==0?"Clear":"Review";
                    spaceValue.Text=JunkCleanerService.FormatBytes(safeBytes); spaceCopy.Text=safeBytes==0?"Nothing safe to remove right now.":"Items marked Safe are available."; 
                    // Only enabled entries count. With 5 of 8 startup items enabled, the card
                    // shows 5 and "5 items launch with Windows."
                    int enabledCount=startup.Count(delegate(StartupEntryInfo item){return item.Enabled;});
                    speedValue.Text=enabledCount.ToString(); speedCopy.Text=enabledCount==0?"No startup software is enabled.":enabledCount + (enabledCount==1?" item launches":" items launch") + " with Windows.";
                    // A catalog that could not be searched is reported by a row that is not an update.
                    int updates=software.Count + drivers.Count(delegate(DriverUpdateInfo driver){return driver.Status!="Unavailable";});
                    securityValue.Text=updates.ToString(); securityCopy.Text=updates==0?"No application or driver updates found.":updates + (updates==1?" update is":" updates are") + " available to review.";
                    requirement.Text="PC health check finished. Use the review button on each result."; ShowCompletion("Health check finished","Privacy analysis is ready. No Windows settings were changed.",CompletionKind.Success);
                }
                catch(Exception error){requirement.Text="Health check could not finish."; ShowError(error.Message);} finally{analyze.Enabled=true;}
            };
            // The result cards form a 2×2 grid, each at least 430 px wide, with rows at y=238 and
            // y=390 and a 14 px gap between columns.
            page.Resize+=delegate { int cardWidth=Math.Max(430,(page.ClientSize.Width-14)/2); privacy.SetBounds(0,238,cardWidth,142); space.SetBounds(cardWidth+14,238,cardWidth,142); speed.SetBounds(0,390,cardWidth,142); security.SetBounds(cardWidth+14,390,cardWidth,142); };
            return page;
        }

        /// <summary>
        /// Builds one health card and hands its value label, description label and button back
        /// through out parameters. The value starts as "—". The labels are named actionName plus
        /// "Metric" or "Copy", and the button takes actionName itself.
        /// </summary>
        private CardPanel CreateHealthCard(string glyph, string title, string description, string actionText, Color accent, string actionName, out Label value, out Label copy, out Button action)
        {
            CardPanel card=new CardPanel();
            Label icon=Theme.CreateLabel(glyph,new Font("Segoe UI Semibold",9F),accent,false); icon.TextAlign=ContentAlignment.MiddleCenter; icon.BackColor=Color.FromArgb(240,246,255); icon.SetBounds(18,16,30,28); card.Controls.Add(icon); Theme.Round(icon,8);
            Label heading=Theme.CreateLabel(title,Theme.H3,Theme.Ink,true); heading.Location=new Point(56,19); card.Controls.Add(heading);
            Label valueLabel=Theme.CreateLabel("—",new Font("Segoe UI Semibold",19F),Theme.Ink,true); valueLabel.Name=actionName + "Metric"; valueLabel.Location=new Point(20,52); card.Controls.Add(valueLabel);
            Label copyLabel=Theme.CreateLabel(description,Theme.UiSmall,Theme.Muted,false); copyLabel.Name=actionName + "Copy"; copyLabel.SetBounds(150,49,188,42); card.Controls.Add(copyLabel);
            Button actionButton=Theme.CreateButton(actionText,Color.White,accent,128,32); actionButton.Name=actionName; actionButton.FlatAppearance.BorderColor=Theme.Border; actionButton.FlatAppearance.BorderSize=1; actionButton.Location=new Point(214,91); card.Controls.Add(actionButton); Theme.Round(actionButton,8);
            // The description starts 16 px right of the value label, bounded between 150 and
            // width-150, with the 150 floor winning on narrow cards. For a 433 px card with the
            // value ending at 80: min(283, 96)=96, raised to 150, giving a width of
            // 433-150-18=265. If the value grows to end at 200, the description moves to 216.
            Action layoutContent=delegate {
                int copyLeft=Math.Max(150,Math.Min(card.ClientSize.Width-150,valueLabel.Right+16));
                copyLabel.SetBounds(copyLeft,49,Math.Max(130,card.ClientSize.Width-copyLeft-18),42);
                actionButton.Location=new Point(Math.Max(18,card.ClientSize.Width-actionButton.Width-18),91);
            };
            card.Resize+=delegate { layoutContent(); };
            // Any change to the value's text or size re-runs the layout, because the auto-sized
            // value widens when a result is written and would otherwise overlap the description.
            // The final call places everything once at creation.
            valueLabel.TextChanged+=delegate { layoutContent(); }; valueLabel.SizeChanged+=delegate { layoutContent(); }; layoutContent();
            value=valueLabel; copy=copyLabel; action=actionButton;
            return card;
        }

        /// <summary>
        /// Builds a profile card that fills its table cell. The 14 px right margin gives the gap
        /// between columns. On resize the heading and description are limited to the card width
        /// minus the 22 px padding on each side. The heading is also capped at 28 px high, one line
        /// of text.
        /// </summary>
        private CardPanel CreateInfoCard(string badge, string title, string description, Color accent)
        {
            CardPanel card=new CardPanel {Dock=DockStyle.Fill, Margin=new Padding(0,0,14,0), Padding=new Padding(22)};
            Label icon=Theme.CreateLabel(badge,new Font("Segoe UI Semibold",10F),accent,false); icon.TextAlign=ContentAlignment.MiddleCenter; icon.BackColor=Color.FromArgb(240,246,255); icon.SetBounds(22,22,40,32); card.Controls.Add(icon); Theme.Round(icon,9);
            Label heading=Theme.CreateLabel(title,Theme.H3,Theme.Ink,true); heading.Location=new Point(22,72); card.Controls.Add(heading);
            Label copy=Theme.CreateLabel(description,Theme.UiSmall,Theme.Muted,false); copy.SetBounds(22,102,160,70); card.Controls.Add(copy);
            card.Resize += delegate { heading.MaximumSize=new Size(Math.Max(80,card.ClientSize.Width-44),28); copy.Width=Math.Max(80,card.ClientSize.Width-44); };
            return card;
        }
    }
}
