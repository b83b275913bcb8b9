/*
 * Builds the main window's left navigation sidebar and top title bar, switches the content area
 * between cached pages, and checks that buttons are laid out so they can be clicked. AddNavigation
 * registers each sidebar button in _navigation under a page key, and clicking it calls ShowPage.
 * ShowPage restyles every entry, builds a page on first use or after disposal, caches it in _pages
 * and hosts it as the single child of _contentHost. DiscardCachedPage drops a cached page so the
 * next ShowPage rebuilds it. The two validation methods walk from each button up its parent chain
 * and return a message for the first defect, or null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>Verifies that every action reported by the catalogue is fully painted inside the visible PC Booster surface.</summary>
        /// <param name="page">Catalogue page identifier.</param>
        /// <returns>Null when the catalogue passes; otherwise an actionable layout defect.</returns>
        public string ValidateActionLayout(string page)
        {
            // ShowPage builds the requested page and makes it the only child of _contentHost. The
            // forced layouts make Bounds and ClientSize reflect docking before anything is
            // measured.
            ShowPage(page);
            PerformLayout();
            _contentHost.PerformLayout();
            // ShowPage leaves a single hosted page, so any other child count means the page was
            // not hosted.
            if (_contentHost.Controls.Count != 1) return page + ": content page was not created.";
            Control view = _contentHost.Controls[0];
            view.PerformLayout();
            string[] names;
            // Each case lists the control Names that must exist on that page. "system" has no case
            // and returns the default message, although the sidebar offers it.
            switch (page)
            {
                case "boost":
                    names = new[] { "BoostMediumAction", "BoostHighAction", "BoostUltraAction", "BoostRestoreAction", "BoostTalkToUsAction", "BoostEmailAction", "BoostProductUerpAction", "BoostProductUhrmAction", "BoostProductUwebmailAction", "BoostProductUm365Action", "BoostProductUpharmaAction" };
                    break;
                case "care":
                    names = new[] { "CareScanAction", "CareStartupAction", "CarePauseAction", "CareJunkReviewAction", "CareSoftwareReviewAction", "CareDriverReviewAction", "CareBoostReviewAction" };
                    break;
                case "health":
                    names = new[] { "HealthAnalyzeAction", "HealthPrivacyAction", "HealthSpaceAction", "HealthSpeedAction", "HealthSecurityAction" };
                    break;
                case "clean":
                    names = new[] { "CleanupScanAction", "CleanupCleanAction", "DeepCleanupAction" };
                    break;
                case "registry":
                    names = new[] { "RegistryScanAction", "RegistryFixAction", "RegistryRestoreAction" };
                    break;
                case "automation":
                    names = new[] { "AutomationSaveAction", "AutomationRunAction", "AutomationDeleteAction", "EmailSettingsAction" };
                    break;
                case "reports":
                    names = new[] { "ReportsSearchAction", "ReportsPreviousAction", "ReportsNextAction", "ReportsRefreshAction", "ReportsExportAction" };
                    break;
                case "storage":
                    names = new[] { "StorageBrowseAction", "StorageScanAction", "StorageScheduleAction", "StorageExportAction" };
                    break;
                case "apps":
                    names = new[] { "AppUninstallAction" };
                    break;
                case "startup":
                    names = new[] { "StartupTaskManagerAction", "StartupToggleAction" };
                    break;
                case "files":
                    names = new[] { "DuplicateChooseAction", "DuplicateScanAction", "DuplicateRecycleAction" };
                    break;
                case "software":
                    names = new[] { "SoftwareScanAction", "SoftwareInstallAction" };
                    break;
                case "updates":
                    names = new[] { "DriverScanAction", "DriverInstallAction" };
                    break;
                case "support":
                    names = new[] { "SupportWebsiteAction", "SupportConsultationAction" };
                    break;
                default:
                    return page + ": no action-layout specification exists.";
            }
            // The right-hand limit comes from GetWorkspaceWidth, while the bottom limit below uses
            // view.ClientSize.Height.
            int visible = GetWorkspaceWidth(view);
            foreach (string name in names)
            {
                // Find with searchAllChildren true searches the whole subtree, so a name that is
                // absent or used twice both fail.
                Control[] matches = view.Controls.Find(name, true);
                if (matches.Length != 1) return page + ": expected action " + name + " was not found exactly once.";
                Control action = matches[0];
                Rectangle actionBounds = action.Bounds;
                Control container = action.Parent;
                // Bounds start in the parent's coordinates. Each pass checks them against the
                // current container's client area, then offsets them by that container's position,
                // ending in view coordinates. Example: an action at (10,5) sized 100x30 inside a
                // panel 105 wide has Right 110 > 105 and is clipped. If the panel is 120 wide and
                // sits at (200,40), the action passes and becomes (210,45).
                while (!ReferenceEquals(container, view))
                {
                    // Reaching a null parent before view means the action is not under this page
                    // at all.
                    if (container == null) return page + ": action " + name + " is detached from its page.";
                    if (actionBounds.Left < 0 || actionBounds.Top < 0 || actionBounds.Right > container.ClientSize.Width || actionBounds.Bottom > container.ClientSize.Height)
                        return page + ": action " + name + " is clipped by " + container.Name + " (" + actionBounds + ").";
                    actionBounds.Offset(container.Left, container.Top);
                    container = container.Parent;
                }
                // The final test runs in view coordinates against the visible workspace.
                if (actionBounds.Left < 0 || actionBounds.Top < 0 || actionBounds.Right > visible || actionBounds.Bottom > view.ClientSize.Height)
                    return page + ": action " + name + " is outside the visible workspace (" + actionBounds + ").";
                // Hit-testing starts at the action's centre in its own coordinates. Each step adds
                // current's position to express the point in the parent's coordinates.
                Point pointInCurrentParent = new Point(action.Width / 2, action.Height / 2);
                for (Control current = action; !ReferenceEquals(current, view); current = current.Parent)
                {
                    Control parent = current.Parent;
                    pointInCurrentParent.Offset(current.Left, current.Top);
                    // GetChildAtPoint looks only at the parent's direct children, skipping
                    // invisible ones. An overlapping sibling higher in z-order is returned instead
                    // of current, and null means no child is there.
                    Control cover = parent.GetChildAtPoint(pointInCurrentParent, GetChildAtPointSkip.Invisible);
                    if (!ReferenceEquals(cover, current))
                        return page + ": action " + name + " is covered by " + (cover == null ? "its parent surface" : cover.GetType().Name) + ".";
                }
            }
            return null;
        }

        /// <summary>Verifies that every global sidebar destination remains fully clickable.</summary>
        /// <returns>Null when the sidebar passes; otherwise an actionable layout defect.</returns>
        public string ValidateNavigationLayout()
        {
            // Uses the same hit-test walk as ValidateActionLayout but stops at the form. Clipping
            // is checked per level on each control's own Bounds against its parent, without
            // carrying offsets upward.
            foreach (KeyValuePair<string, Button> item in _navigation)
            {
                Control action = item.Value;
                Point point = new Point(action.Width / 2, action.Height / 2);
                for (Control current = action; !ReferenceEquals(current, this); current = current.Parent)
                {
                    Control parent = current.Parent;
                    // A null parent before reaching the form means the button is not in the
                    // window.
                    if (parent == null) return item.Key + ": navigation action is detached.";
                    if (current.Left < 0 || current.Top < 0 || current.Right > parent.ClientSize.Width || current.Bottom > parent.ClientSize.Height)
                        return item.Key + ": navigation action is clipped by " + parent.Name + ".";
                    point.Offset(current.Left, current.Top);
                    Control cover = parent.GetChildAtPoint(point, GetChildAtPointSkip.Invisible);
                    if (!ReferenceEquals(cover, current))
                        return item.Key + ": navigation action is covered by " + (cover == null ? "its parent surface" : cover.GetType().Name) + ".";
                }
            }
            return null;
        }

        private Panel BuildSidebar()
        {
            // The sidebar has a fixed width of 244. Its children dock Top or Bottom inside 18/22
            // padding, so resizeSidebar only has to share out height.
            Panel sidebar = new Panel { Name = "Navigation", Width = 244, Dock = DockStyle.Left, BackColor = Theme.Navy, Padding = new Padding(18, 22, 18, 18) };

            Panel brand = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Color.Transparent };
            PictureBox logo = new PictureBox { Image = BrandAssets.Logo, SizeMode = PictureBoxSizeMode.Zoom };
            logo.SetBounds(0, 0, 53, 53);
            brand.Controls.Add(logo);
            Label brandName = Theme.CreateLabel("raldaLia", new Font("Segoe UI Semibold", 13F), Color.White, true);
            brandName.Location = new Point(62, 5);
            brand.Controls.Add(brandName);
            Label product = Theme.CreateLabel("PC BOOSTER PRO", new Font("Segoe UI Semibold", 8.5F), Color.FromArgb(139, 167, 207), true);
            product.Location = new Point(63, 31);
            brand.Controls.Add(product);
            sidebar.Controls.Add(brand);

            FlowLayoutPanel menu = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Top, Height = 475, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 0) };
            sidebar.Controls.Add(menu);
            // WinForms docks children from the back of the z-order forward. Bringing menu to the
            // front makes it dock after brand, so it sits below the brand strip rather than above
            // it.
            menu.BringToFront();
            // Each call appends a button in this order and registers its key. The keys must match
            // those handled in ShowPage and ValidateActionLayout.
            AddNavigation(menu, "boost", "⚡", "Boost PC Speed");
            AddNavigation(menu, "care", "●", "Background Care");
            AddNavigation(menu, "health", "✓", "Health Check");
            AddNavigation(menu, "clean", "◆", "Smart Cleanup");
            AddNavigation(menu, "registry", "⌘", "Registry Health");
            AddNavigation(menu, "automation", "◷", "Automation");
            AddNavigation(menu, "reports", "≡", "Reports & Activity");
            AddNavigation(menu, "storage", "▤", "Storage Map");
            AddNavigation(menu, "apps", "▦", "App Manager");
            AddNavigation(menu, "startup", "↗", "Startup Manager");
            AddNavigation(menu, "files", "◫", "Duplicate Finder");
            AddNavigation(menu, "software", "⇧", "Software Updater");
            AddNavigation(menu, "updates", "↻", "Driver Center");
            AddNavigation(menu, "system", "◉", "System Info");
            AddNavigation(menu, "support", "?", "Help & Support");

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Color.FromArgb(20, 42, 75), Padding = new Padding(14) };
            // Theme.Round is reapplied on every size change, because the footer's height changes
            // in resizeSidebar.
            footer.Resize += delegate { Theme.Round(footer, 12); };
            sidebar.Controls.Add(footer);
            Label freeForever = Theme.CreateLabel("FREE FOREVER", new Font("Segoe UI Semibold", 8F), Color.FromArgb(89, 222, 197), true);
            freeForever.Location = new Point(14, 12);
            footer.Controls.Add(freeForever);
            Label contact = Theme.CreateLabel("Need a hand?\nsupport@pcbooster.example", Theme.UiSmall, Color.FromArgb(206, 218, 235), false);
            contact.SetBounds(14, 34, 180, 45);
            footer.Controls.Add(contact);
            // Recomputes the strip heights and menu item sizes from the sidebar's current height.
            // It runs once now and again on every sidebar resize.
            Action resizeSidebar = delegate
            {
                // Below 720 px of client height, the brand strip and footer shrink and the footer
                // labels move up.
                bool compact = sidebar.ClientSize.Height < 720;
                brand.Height = compact ? 68 : 82;
                footer.Height = compact ? 70 : 96;
                freeForever.Location = new Point(14, compact ? 7 : 12);
                contact.SetBounds(14, compact ? 27 : 34, 180, compact ? 36 : 45);
                // This is the height left for the menu after padding, brand and footer. It is
                // floored at zero.
                int available = Math.Max(0, sidebar.ClientSize.Height - sidebar.Padding.Vertical - brand.Height - footer.Height);
                // The floor of 1 keeps the division below from dividing by zero when the menu is
                // empty.
                int count = Math.Max(1, menu.Controls.Count);
                // Each item normally takes 53 px, which is 48 of height plus a 5 px gap. With 15
                // items that needs 8 + 795 = 803 px.
                int fixedHeight = menu.Padding.Vertical + count * 53;
                bool densify = available < fixedHeight;
                int gap = densify ? 1 : 5;
                // Example: a 900 px sidebar is not compact, so available = 900 - 40 - 82 - 96 =
                // 682. That is below 803, so gap = 1 and itemHeight = max(24, 674/15 - 1 - 2) =
                // 41.
                int itemHeight = densify ? Math.Max(24, (available - menu.Padding.Vertical) / count - gap - 2) : 48;
                foreach (Control item in menu.Controls)
                {
                    item.Height = itemHeight;
                    item.Margin = new Padding(0, 0, 0, gap);
                }
                // The menu is sized to fit its items but never taller than the space available. In
                // the example, min(682, 8 + 15*42) = 638.
                menu.Height = Math.Min(available, menu.Padding.Vertical + count * (itemHeight + gap));
            };
            sidebar.Resize += delegate { resizeSidebar(); };
            resizeSidebar();
            return sidebar;
        }

        private Panel BuildTopbar()
        {
            // The whole top bar is stored as _windowDragArea and later passed to BindWindowDrag,
            // so empty parts of it serve as the drag surface.
            Panel topbar = new Panel { Name = "WindowDragArea", Dock = DockStyle.Top, Height = 68, BackColor = Color.White, Padding = new Padding(28, 0, 28, 0) };
            _windowDragArea = topbar;
            PictureBox mark = new PictureBox { Image = BrandAssets.Logo, SizeMode = PictureBoxSizeMode.Zoom };
            mark.SetBounds(18, 14, 38, 38);
            topbar.Controls.Add(mark);
            Label brandName = Theme.CreateLabel("PC Booster Pro", Theme.UiSemibold, Theme.Ink, true);
            brandName.Location = new Point(62, 24);
            topbar.Controls.Add(brandName);
            // The badge is kept in _backgroundBadge so other code can reach it after the bar is
            // built.
            Label careBadge = Theme.CreateLabel("✓  Background care active", Theme.UiSemibold, Theme.Success, true); careBadge.Name = "BackgroundCareBadge"; _backgroundBadge = careBadge;
            careBadge.AutoSize = false;
            careBadge.TextAlign = ContentAlignment.MiddleCenter;
            careBadge.BackColor = Color.FromArgb(238, 249, 246);
            careBadge.SetBounds(284, 17, 236, 36);
            topbar.Controls.Add(careBadge);
            // AutoSize is off, so the badge changes size only by explicit bounds. The rounding is
            // applied immediately and again on any later resize.
            careBadge.Resize += delegate { Theme.Round(careBadge, 13); };
            Theme.Round(careBadge, 13);
            Label version = Theme.CreateLabel("Version 1.0.28   •   raldaLia Clouds", Theme.UiSmall, Theme.Muted, true);
            version.Location = new Point(820, 25);
            topbar.Controls.Add(version);

            // In preview mode the close button closes the form; otherwise it calls
            // HideToTray(true).
            Action closeAction = delegate { if (_previewMode) Close(); else HideToTray(true); };
            // Only the close button is a OneClickActionButton carrying closeAction as
            // InactiveMouseAction. Its Click handler below invokes the same action.
            Button minimize = CreateWindowButton("—", null); Button maximize = CreateWindowButton("□", null); Button close = CreateWindowButton("×", closeAction);
            close.Name = "WindowCloseAction"; _windowCloseButton = close;
            close.Font = new Font("Segoe UI", 14F);
            close.FlatAppearance.MouseOverBackColor = Theme.Danger;
            close.FlatAppearance.MouseDownBackColor = Color.FromArgb(181, 48, 55);
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            maximize.Click += delegate { ToggleMaximize(); };
            close.Click += delegate { closeAction(); };
            topbar.Controls.Add(minimize); topbar.Controls.Add(maximize); topbar.Controls.Add(close);

            Panel hairline = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };
            topbar.Controls.Add(hairline);
            BindWindowDrag(topbar);
            // Keeps the three 48 px window buttons flush against the right edge at width-48, -96
            // and -144. The version label stays 24 px left of them but never left of x=530.
            // Example: width 1000 with a 250 px label puts it at 582.
            topbar.Resize += delegate
            {
                close.Location = new Point(topbar.ClientSize.Width - 48, 0);
                maximize.Location = new Point(topbar.ClientSize.Width - 96, 0);
                minimize.Location = new Point(topbar.ClientSize.Width - 144, 0);
                version.Location = new Point(Math.Max(530, topbar.ClientSize.Width - version.Width - 168), 25);
            };
            return topbar;
        }

        private Button CreateWindowButton(string text, Action inactiveMouseAction)
        {
                // A null action yields a plain Button; otherwise a OneClickActionButton is
                // created.
                Button button = inactiveMouseAction == null ? new Button() : new OneClickActionButton { InactiveMouseAction = inactiveMouseAction };
            button.Text = text; button.Size = new Size(48, 40); button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 237, 245); button.BackColor = Color.Transparent; button.ForeColor = Theme.Ink; button.Font = Theme.UiSemibold; button.TabStop = false; return button;
        }
        /// <summary>
        /// Flips between Maximized and Normal. A Minimized window becomes Maximized.
        /// </summary>
        private void ToggleMaximize() { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }

        private void AddNavigation(FlowLayoutPanel menu, string key, string glyph, string text)
        {
            NavigationButton button = new NavigationButton();
            // The key doubles as the control Name and the _navigation key, and ShowPage matches on
            // it.
            button.Name = key;
            button.Text = "  " + glyph + "    " + text; button.TextAlign = ContentAlignment.MiddleLeft; button.Width = 208; button.Height = 48;
            button.Margin = new Padding(0, 0, 0, 5); button.Padding = new Padding(9, 0, 0, 0);
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
            button.BackColor = Color.Transparent; button.ForeColor = Color.FromArgb(184, 202, 225);
            button.Font = Theme.UiSemibold; button.Cursor = Cursors.Hand;
            button.AccessibleName = text;
            // With mnemonics off, the "&" in "Reports & Activity" is drawn literally instead of
            // being taken as an access-key marker.
            button.UseMnemonic = false;
            // The lambda captures this call's key, so each button opens its own page.
            button.Click += delegate { ShowPage(key); };
            menu.Controls.Add(button);
            _navigation.Add(key, button);
        }

        internal void ShowPage(string page)
        {
            // The outgoing page is only removed, not disposed, so its cached instance in _pages
            // can be shown again later.
            if (_contentHost.Controls.Count == 1) _contentHost.Controls.RemoveAt(0);
            _activePage = page;
            foreach (KeyValuePair<string, Button> pair in _navigation)
            {
                // The key comparison here is case-sensitive, unlike the ignore-case check in
                // DiscardCachedPage.
                bool active = pair.Key == page;
                NavigationButton navigation = pair.Value as NavigationButton;
                if (navigation != null) navigation.Active = active;
                // Colours and rounding are reset on every entry, so the previously active button
                // returns to its idle style.
                pair.Value.BackColor = active ? Color.FromArgb(31, 74, 126) : Color.Transparent;
                pair.Value.ForeColor = active ? Color.White : Color.FromArgb(184, 202, 225);
                Theme.Round(pair.Value, 10);
            }

            Control view;
            // A page is rebuilt when it is not cached or was disposed. Any key not listed,
            // including "boost", builds the boost page and caches it under that key.
            if (!_pages.TryGetValue(page, out view) || view.IsDisposed)
            {
                switch (page)
                {
                    case "care": view = BuildBackgroundCarePage(); break;
                    case "health": view = BuildHealthPage(); break;
                    case "clean": view = BuildCleanupPage(); break;
                    case "registry": view = BuildRegistryHealthPage(); break;
                    case "automation": view = BuildAutomationPage(); break;
                    case "reports": view = BuildReportsPage(); break;
                    case "storage": view = BuildStorageMapPage(); break;
                    case "apps": view = BuildAppsPage(); break;
                    case "startup": view = BuildStartupPage(); break;
                    case "files": view = BuildDuplicatePage(); break;
                    case "software": view = BuildSoftwareUpdaterPage(); break;
                    case "updates": view = BuildUpdatesPage(); break;
                    case "system": view = BuildSystemPage(); break;
                    case "support": view = BuildSupportPage(); break;
                    default: view = BuildBoostPage(); break;
                }
                _pages[page] = view;
            }
            view.Dock = DockStyle.Fill;
            _contentHost.Controls.Add(view);
            // A cached care page may be stale, so it is refreshed from the last background result
            // and the running flag each time it is shown.
            if (page == "care")
            {
                if (_lastBackgroundResult != null) UpdateCareResult(view, _lastBackgroundResult);
                if (_backgroundScanRunning) SetCareStatus(view, "Checking cleanup, software, drivers and boost readiness…", true);
                else SetCareScanVisualState(view, false);
            }
        }

        /// <summary>
        /// Removes a cached page from the host, _pages and _reviewRefreshers, then disposes it, so
        /// the next ShowPage for that key builds a new instance. An uncached key does nothing.
        /// </summary>
        private void DiscardCachedPage(string page)
        {
            Control view;
            if (!_pages.TryGetValue(page, out view)) return;
            // The page is detached from _contentHost before Dispose, so the host does not keep a
            // disposed child.
            if (_contentHost.Controls.Contains(view)) _contentHost.Controls.Remove(view);
            _pages.Remove(page);
            _reviewRefreshers.Remove(page);
            view.Dispose();
            // _activePage is cleared when it named the discarded page, compared ignoring case.
            if (string.Equals(_activePage, page, StringComparison.OrdinalIgnoreCase)) _activePage = null;
        }
    }
}
