/*
 * Drives the graphical install as a five-page dialog: welcome, install type, pre-install checks, a
 * progress page and a finish page, shown one at a time by page index. The constructor builds every
 * page up front and reads the AutoCAD products into a field that the welcome, checks and finish
 * pages all reuse. Install and App Store removal run on background threads and hand their results
 * back to the UI thread through BeginInvoke. The installed flag, installedScope and ExitCode are
 * set only when an install ends, and FinishAndClose and the caller read them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Elderix.Setup
{
    /// <summary>The graphical setup: welcome, scope, checks, install, finish. Every page
    /// is a tiled panel inside one fixed-size dialog so text scales with the font.</summary>
    sealed class WizardForm : Form
    {
        /// <summary>
        /// Shared across pages: the scope given in these options picks which radio button starts
        /// checked, and the whole object goes to the all-users helper when setup is not elevated.
        /// </summary>
        readonly SetupOptions opts;
        readonly Label headTitle = new Label();
        readonly Label headSub = new Label();
        readonly Button btnBack = new Button();
        readonly Button btnNext = new Button();
        readonly Button btnCancel = new Button();
        readonly Panel body = new Panel();
        readonly List<Control> pages = new List<Control>();
        /// <summary>
        /// Index into pages, kept in step by ShowPage; GoNext and OnFormClosing branch on it, with
        /// 3 meaning an install is in progress.
        /// </summary>
        int page;
        bool installed;
        InstallScope installedScope;
        /// <summary>
        /// Stays Cancelled unless InstallDone runs, so closing before an install reports
        /// cancellation.
        /// </summary>
        public int ExitCode = ExitCodes.Cancelled;

        // Welcome
        readonly Label welcomeProducts = NewText("");
        // Scope
        readonly RadioButton rbAll = new RadioButton();
        readonly RadioButton rbMe = new RadioButton();
        /// <summary>
        /// Any state other than "Only for me" checked, including neither being checked, maps to
        /// AllUsers.
        /// </summary>
        InstallScope SelectedScope { get { return rbMe.Checked ? InstallScope.CurrentUser : InstallScope.AllUsers; } }
        // Ready
        readonly Label readyTarget = NewText("");
        readonly Label readyChecks = NewText("");
        readonly Button btnRecheck = new Button();
        readonly Button btnRemoveStore = new Button();
        /// <summary>
        /// Filled once in the constructor and reused by the welcome text, the checks and the finish
        /// page's start-AutoCAD option.
        /// </summary>
        List<AcadProduct> acad = new List<AcadProduct>();
        /// <summary>
        /// Replaced on every RunChecks; RemoveStoreVersion reads the product codes from the latest
        /// list.
        /// </summary>
        List<StoreInstall> store = new List<StoreInstall>();
        // Work
        readonly Label workStatus = NewText("Installing...");
        readonly ProgressBar workBar = new ProgressBar();
        readonly TextBox workLog = new TextBox();
        // Finish
        readonly Label finishTitle = NewHeading("");
        readonly Label finishText = NewText("");
        readonly TextBox finishLog = new TextBox();
        readonly CheckBox cbTutorial = new CheckBox();
        readonly CheckBox cbStartAcad = new CheckBox();
        readonly LinkLabel finishLogLink = new LinkLabel();

        public WizardForm(SetupOptions options)
        {
            opts = options;
            // Layout is suspended until every control is added so the docked panels are arranged
            // once, at ResumeLayout.
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            Text = "DWG Sheet Stream 1.1.1 Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 470);
            // A missing or unreadable icon leaves the default form icon instead of stopping setup.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Header strip
            Panel head = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.White };
            PictureBox logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(48, 48), Location = new Point(16, 12) };
            try
            {
                // A null stream or a bad image just leaves the logo box empty.
                using (var s = Engine.OpenResource("ELDERIX.Logo.png"))
                    if (s != null) logo.Image = Image.FromStream(s);
            }
            catch { }
            headTitle.AutoSize = false; headTitle.Location = new Point(76, 14); headTitle.Size = new Size(530, 24);
            headTitle.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
            headSub.AutoSize = false; headSub.Location = new Point(76, 40); headSub.Size = new Size(530, 22);
            headSub.ForeColor = Color.FromArgb(80, 80, 80);
            head.Controls.Add(logo); head.Controls.Add(headTitle); head.Controls.Add(headSub);
            Panel stripe = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Color.FromArgb(0, 162, 237) };

            // Buttons
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 50 };
            Label sep = new Label { BorderStyle = BorderStyle.Fixed3D, Height = 2, Dock = DockStyle.Top };
            btnCancel.Text = "Cancel"; btnCancel.Size = new Size(88, 28); btnCancel.Location = new Point(516, 12);
            btnNext.Text = "Next >"; btnNext.Size = new Size(88, 28); btnNext.Location = new Point(420, 12);
            btnBack.Text = "< Back"; btnBack.Size = new Size(88, 28); btnBack.Location = new Point(328, 12);
            btnCancel.Click += (s, e) => Close();
            btnNext.Click += (s, e) => GoNext();
            // Back is only shown on pages 1 and 2, and ShowPage ignores indices out of range, so
            // this never leaves the page list.
            btnBack.Click += (s, e) => ShowPage(page - 1);
            bar.Controls.Add(sep); bar.Controls.Add(btnBack); bar.Controls.Add(btnNext); bar.Controls.Add(btnCancel);

            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(20, 14, 20, 8);
            pages.Add(BuildWelcome());
            pages.Add(BuildScope());
            pages.Add(BuildReady());
            pages.Add(BuildWork());
            pages.Add(BuildFinish());
            // All pages share the body panel and fill it, and ShowPage keeps exactly one of them
            // visible.
            foreach (var p in pages) { p.Dock = DockStyle.Fill; p.Visible = false; body.Controls.Add(p); }

            // Docking is applied from the last-added control to the first, so bar and head take
            // their edges first, stripe sits under head, and body, added first, fills whatever is
            // left.
            Controls.Add(body);
            Controls.Add(stripe);
            Controls.Add(head);
            Controls.Add(bar);
            AcceptButton = btnNext;
            ResumeLayout(true);

            // Discovery runs after the pages exist because FillWelcome writes into the welcome
            // label and RunChecks reuses this list later.
            acad = Discovery.FindAutoCad(true);
            FillWelcome();
            // A scope given in the options wins over the suggested default unless it is Unspecified.
            InstallScope suggest = opts.Scope != InstallScope.Unspecified ? opts.Scope : Program.DefaultScope();
            (suggest == InstallScope.CurrentUser ? rbMe : rbAll).Checked = true;
            // Showing page 0 sets the header text and button states; the scope radio buttons are
            // already set so the Ready page reads the right scope.
            ShowPage(0);
        }

        static Label NewText(string t)
        {
            // Anchoring to both sides stretches the label across the page column, and the bottom
            // margin spaces consecutive rows.
            return new Label { Text = t, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 0, 0, 10) };
        }
        static Label NewHeading(string t)
        {
            // Starts from NewText so headings keep the same anchoring and spacing, and only the
            // font changes.
            Label l = NewText(t); l.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.5F, FontStyle.Bold); return l;
        }
        static TableLayoutPanel NewPage()
        {
            // One column at 100 percent, so every control added by Add spans the full page width.
            return new TableLayoutPanel { ColumnCount = 1, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) } };
        }
        static void Add(TableLayoutPanel t, Control c)
        {
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // RowCount++ places the control in the current last row and then counts it; after
            // three calls the controls sit in rows 0 to 2 and RowCount is 3.
            t.Controls.Add(c, 0, t.RowCount++);
        }
        static TableLayoutPanel EndPage(TableLayoutPanel t)
        {
            // A final percent row takes up the leftover height, so the auto-sized rows above stay
            // packed at the top instead of spreading out; after three Adds this is row 3 and
            // RowCount becomes 4.
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            t.RowCount = t.RowCount + 1;
            return t;
        }

        // ----------------------------------------------------------------- Pages

        Control BuildWelcome()
        {
            TableLayoutPanel t = NewPage();
            Add(t, NewText("This installs the DWG Sheet Stream plug-in, which batch-converts PDF drawings to DWG inside AutoCAD 2027."));
            Add(t, NewText("After setup you can open it from the Windows Start menu, from the AutoCAD Start tab with no drawing open (Quick Access Toolbar or the Application menu), from the Add-ins tab of the ribbon, or by typing ELDERIX."));
            // Left empty here and filled by FillWelcome once discovery has run.
            Add(t, welcomeProducts);
            Add(t, NewText("Save your work and close AutoCAD before you continue."));
            return EndPage(t);
        }

        void FillWelcome()
        {
            // Entries from FindAutoCad(true) are split by IsPlainAutoCad: plain ones are listed as
            // found, the others are named as products the plug-in does not load in.
            var plain = acad.Where(a => a.IsPlainAutoCad).ToList();
            var specialized = acad.Where(a => !a.IsPlainAutoCad).ToList();
            if (plain.Count == 0)
            {
                // With no plain product the text is a warning in orange, but installing is still
                // allowed.
                welcomeProducts.Text = "AutoCAD 2027 was not found on this computer. You can still install; the plug-in loads once AutoCAD 2027 is installed.";
                welcomeProducts.ForeColor = Color.FromArgb(160, 80, 0);
            }
            else
            {
                string list = string.Join("\n", plain.Select(a => "    • " + a.Name));
                welcomeProducts.Text = "Found on this computer:\n" + list;
            }
            if (specialized.Count > 0)
                welcomeProducts.Text += "\n\nThis version does not load in AutoCAD-based products such as " + string.Join(", ", specialized.Select(a => a.Name)) + ".";
            // Plain products returned by FindAutoCad(false) are added to the text as ones this
            // version will not load in.
            var others = Discovery.FindAutoCad(false).Where(a => a.IsPlainAutoCad).ToList();
            if (others.Count > 0)
                welcomeProducts.Text += "\n\nThis version works in AutoCAD 2027 only. It does not load in " + string.Join(", ", others.Select(a => a.Name)) + ".";
            Registration allUsers = Discovery.ReadRegistration(InstallScope.AllUsers);
            Registration currentUser = Discovery.ReadRegistration(InstallScope.CurrentUser);
            // When both registrations exist the all-users one is reported, and the "for all users"
            // or "for you" wording follows whichever one was found.
            Registration existing = allUsers ?? currentUser;
            if (existing != null)
                welcomeProducts.Text += "\n\nDWG Sheet Stream " + existing.Version + " is already installed " + (allUsers != null ? "for all users" : "for you")
                                      + ". Setup will replace it with version 1.1.1.";
        }

        Control BuildScope()
        {
            TableLayoutPanel t = NewPage();
            Add(t, NewHeading("Who should be able to use DWG Sheet Stream?"));
            rbAll.Text = "All users of this computer (recommended)"; rbAll.AutoSize = true; rbAll.Margin = new Padding(0, 4, 0, 2);
            // Both scope options are shown in bold, and each is followed by an indented
            // description giving the folder it installs into.
            rbAll.Font = new Font(Font, FontStyle.Bold);
            Add(t, rbAll);
            // The folder shown comes from Paths.PluginsRoot for the same scope the option selects,
            // so the text matches where files go.
            Label d1 = NewText("Installs to " + Paths.PluginsRoot(InstallScope.AllUsers) + ". AutoCAD treats this folder as trusted, so it loads DWG Sheet Stream without a security warning. Windows asks for administrator permission.");
            d1.Margin = new Padding(18, 0, 0, 12); Add(t, d1);
            rbMe.Text = "Only for me"; rbMe.AutoSize = true; rbMe.Margin = new Padding(0, 4, 0, 2);
            rbMe.Font = new Font(Font, FontStyle.Bold);
            Add(t, rbMe);
            Label d2 = NewText("Installs to " + Paths.PluginsRoot(InstallScope.CurrentUser) + ". No administrator permission is needed. Because DWG Sheet Stream is not digitally signed, AutoCAD asks before loading it; choose \"Always Load\" there.");
            d2.Margin = new Padding(18, 0, 0, 8); Add(t, d2);
            return EndPage(t);
        }

        Control BuildReady()
        {
            TableLayoutPanel t = NewPage();
            Add(t, readyTarget);
            Add(t, readyChecks);
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0), WrapContents = true };
            btnRecheck.Text = "Check again"; btnRecheck.AutoSize = true;
            // Check again simply reruns RunChecks, which rebuilds the list and decides again
            // whether Install is enabled.
            btnRecheck.Click += (s, e) => RunChecks();
            // Only made visible by RunChecks when App Store installs were found.
            btnRemoveStore.Text = "Uninstall the App Store version..."; btnRemoveStore.AutoSize = true;
            btnRemoveStore.Click += (s, e) => RemoveStoreVersion();
            row.Controls.Add(btnRecheck); row.Controls.Add(btnRemoveStore);
            Add(t, row);
            return EndPage(t);
        }

        Control BuildWork()
        {
            TableLayoutPanel t = NewPage();
            Add(t, workStatus);
            // Marquee style, because the install reports messages rather than a percentage.
            workBar.Style = ProgressBarStyle.Marquee; workBar.MarqueeAnimationSpeed = 30;
            workBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            workBar.Height = 18; workBar.Margin = new Padding(0, 0, 0, 10);
            Add(t, workBar);
            workLog.Multiline = true; workLog.ReadOnly = true; workLog.ScrollBars = ScrollBars.Vertical;
            workLog.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The log box is filled line by line from the install thread through the report
            // callback in StartInstall.
            workLog.Height = 220; workLog.BackColor = SystemColors.Window;
            Add(t, workLog);
            return EndPage(t);
        }

        Control BuildFinish()
        {
            TableLayoutPanel t = NewPage();
            Add(t, finishTitle);
            Add(t, finishText);
            finishLog.Multiline = true; finishLog.ReadOnly = true; finishLog.ScrollBars = ScrollBars.Vertical;
            finishLog.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            finishLog.Height = 96; finishLog.BackColor = SystemColors.Window;
            finishLog.Margin = new Padding(0, 0, 0, 8);
            Add(t, finishLog);
            cbTutorial.Text = "Open Tutorial 1 (installing and first launch) now"; cbTutorial.AutoSize = true; cbTutorial.Checked = true;
            Add(t, cbTutorial);
            // The text and visibility are set by InstallDone from the first plain AutoCAD product
            // found.
            cbStartAcad.AutoSize = true;
            Add(t, cbStartAcad);
            finishLogLink.Text = "Open the setup log"; finishLogLink.AutoSize = true;
            finishLogLink.Margin = new Padding(0, 8, 0, 0);
            // Opening the log is best effort; a failure to start Notepad is ignored.
            finishLogLink.LinkClicked += (s, e) => { try { Process.Start("notepad.exe", Native.QuoteArg(Log.FilePath)); } catch { } };
            Add(t, finishLogLink);
            return EndPage(t);
        }

        // ----------------------------------------------------------------- Flow

        void ShowPage(int p)
        {
            // Out-of-range indices are ignored, which covers Back on page 0.
            if (p < 0 || p >= pages.Count) return;
            page = p;
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = (i == p);
            btnBack.Visible = (p == 1 || p == 2);
            // Next is re-enabled first so that RunChecks, which runs later for page 2, gets the
            // last word on whether Install is allowed.
            btnNext.Enabled = true;
            // Cancel is disabled only while installing; page 4 disables it again below.
            btnCancel.Enabled = (p != 3);
            switch (p)
            {
                case 0:
                    headTitle.Text = "Welcome to DWG Sheet Stream 1.1.1";
                    headSub.Text = "PDF to DWG batch conversion for AutoCAD";
                    btnNext.Text = "Next >";
                    break;
                case 1:
                    headTitle.Text = "Installation type";
                    headSub.Text = "Choose who can use the plug-in on this computer";
                    btnNext.Text = "Next >";
                    break;
                case 2:
                    headTitle.Text = "Ready to install";
                    headSub.Text = "Setup checks this computer before copying anything";
                    btnNext.Text = "Install";
                    // The checks rerun every time the Ready page is entered, so going back and
                    // changing the scope refreshes the target folders and the kept markers.
                    RunChecks();
                    break;
                case 3:
                    headTitle.Text = "Installing";
                    headSub.Text = "Please wait";
                    // On the progress page neither Next nor Back is offered, so the user can only
                    // wait for InstallDone.
                    btnNext.Enabled = false; btnBack.Visible = false;
                    break;
                case 4:
                    headTitle.Text = installed ? "Setup finished" : "Setup did not finish";
                    headSub.Text = (installed ? "DWG Sheet Stream 1.1.1 is installed" : "See the messages below");
                    btnNext.Text = "Finish"; btnCancel.Enabled = false;
                    break;
            }
        }

        void GoNext()
        {
            // Page 3 has no case: Next is disabled there and the page ends only when InstallDone
            // moves to page 4.
            switch (page)
            {
                case 0: ShowPage(1); break;
                case 1: ShowPage(2); break;
                case 2: StartInstall(); break;
                case 4: FinishAndClose(); break;
            }
        }

        void RunChecks()
        {
            InstallScope scope = SelectedScope;
            // The folders shown are recomputed for the scope that is checked now, not the one that
            // was suggested at startup.
            readyTarget.Text = "Install for: " + (scope == InstallScope.AllUsers ? "all users (Windows will ask for administrator permission)" : "only you")
                             + "\nPlug-in folder: " + Paths.BundlePath(scope)
                             + "\nHelp and uninstaller: " + Paths.SupportDir(scope);
            List<string> lines = new List<string>();
            // Only a running AutoCAD, an open plug-in window or an App Store install sets this;
            // not finding AutoCAD and environment warnings are shown without stopping the install.
            bool block = false;
            if (Discovery.IsAutoCadRunning())
            {
                lines.Add("⚠  AutoCAD is running. Save your drawings, close AutoCAD, then click Check again.");
                block = true;
            }
            else lines.Add("✔  AutoCAD is closed.");
            if (Discovery.IsElderixWindowOpen())
            {
                lines.Add("⚠  The DWG Sheet Stream window is open. Close it, then click Check again."); block = true;
            }
            // Copies at the target bundle path are left out because the install overwrites that
            // folder itself.
            List<FoundBundle> others = Discovery.FindElderixBundles().Where(b => !Paths.Same(b.Path, Paths.BundlePath(scope))).ToList();
            if (others.Count == 0) lines.Add("✔  No other copies of DWG Sheet Stream were found.");
            else
            {
                bool admin = Native.IsElevated();
                Func<FoundBundle, string> kept = delegate (FoundBundle b)
                {
                    // A machine-wide copy is marked kept when setup is elevated and the copy is
                    // not under an admin-only root, or when the user chose the current-user scope;
                    // e.g. a machine-wide copy with "Only for me" selected gets the "choose All
                    // users" note.
                    if (b.MachineWide && !b.AdminOnlyRoot && admin) return "  (kept: delete this folder yourself)";
                    if (b.MachineWide && scope == InstallScope.CurrentUser) return "  (kept: choose \"All users\" to remove it)";
                    return "";
                };
                // The heading changes with whether any copy is marked kept, so it never promises
                // to remove everything when some copies stay.
                lines.Add(others.Any(b => kept(b).Length > 0)
                    ? "•  Other copies were found. Setup removes all except those marked \"kept\", so AutoCAD may load two copies:"
                    : "•  These other copies will be removed so AutoCAD loads only one:");
                foreach (FoundBundle b in others) lines.Add("      " + b + kept(b));
            }
            store = Discovery.FindStoreInstalls();
            // The uninstall button is shown only when App Store installs exist, and their presence
            // also blocks Install until they are removed.
            btnRemoveStore.Visible = store.Count > 0;
            if (store.Count > 0)
            {
                // A missing DisplayVersion is shown as "?".
                lines.Add("⚠  DWG Sheet Stream from the Autodesk App Store is installed (" + string.Join(", ", store.Select(s => s.DisplayVersion ?? "?")) + "). Click \"Uninstall the App Store version\" below first; setup continues after that.");
                block = true;
            }
            var plain = acad.Where(a => a.IsPlainAutoCad).ToList();
            if (plain.Count == 0) lines.Add("•  AutoCAD 2027 was not found. The plug-in will load once it is installed.");
            var others2 = Discovery.FindAutoCad(false).Where(a => a.IsPlainAutoCad).ToList();
            if (others2.Count > 0)
                lines.Add("•  This version works in AutoCAD 2027 only. " + string.Join(", ", others2.Select(a => a.Name)) + " will not load DWG Sheet Stream.");
            foreach (string w in Discovery.EnvironmentWarnings()) lines.Add("⚠  " + w);
            readyChecks.Text = string.Join("\n", lines);
            // Last step, so the result of all blocking checks decides Install, overriding the
            // enable in ShowPage.
            btnNext.Enabled = !block;
        }

        void RemoveStoreVersion()
        {
            // The product codes are copied out before the thread starts because RunChecks replaces
            // the store list afterwards.
            var codes = store.Select(s => s.ProductCode).ToList();
            // Every navigation button is disabled while the uninstallers run so the user cannot go
            // on to install in the middle.
            btnRemoveStore.Enabled = btnRecheck.Enabled = btnNext.Enabled = btnBack.Enabled = false;
            Thread t = new Thread(() =>
            {
                string error = null;
                // Each uninstall runs in turn and is waited for; if several fail, only the last
                // error message is kept.
                foreach (string code in codes)
                {
                    try
                    {
                        Log.Write("Running msiexec /x " + code);
                        // msiexec is started from the system directory by full path, with the
                        // product code quoted as a single argument.
                        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/x " + Native.QuoteArg(code));
                        psi.UseShellExecute = false;
                        using (Process p = Process.Start(psi)) p.WaitForExit();
                    }
                    catch (Exception ex) { error = ex.Message; }
                }
                // UI updates are sent back to the form's thread; Next stays disabled here and is
                // re-enabled by RunChecks only when nothing blocks any more.
                BeginInvoke(new Action(() =>
                {
                    btnRemoveStore.Enabled = btnRecheck.Enabled = btnBack.Enabled = true;
                    if (error != null) MessageBox.Show(this, "Could not start the App Store uninstaller: " + error + "\n\nUse Settings > Apps > Installed apps instead.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    RunChecks();
                }));
            });
            t.IsBackground = true; t.Start();
        }

        void StartInstall()
        {
            // The scope is read before switching pages, on the UI thread, and then passed into the
            // worker thread.
            InstallScope scope = SelectedScope;
            ShowPage(3);
            workLog.Clear();

            // Every message is queued to the UI thread, so the log fills in the order messages
            // were reported, without the worker touching controls.
            Action<Message> report = m => BeginInvoke(new Action(() => { workLog.AppendText(m + Environment.NewLine); }));

            // The window handle is read here on the UI thread because the worker thread must not
            // touch the form's properties.
            IntPtr owner = Handle;
            Thread t = new Thread(() =>
            {
                OperationResult result;
                try
                {
                    // All-users scope without elevation goes through the all-users helper with
                    // this window as owner; an elevated process, or the current-user scope,
                    // installs here directly.
                    if (scope == InstallScope.AllUsers && !Native.IsElevated())
                    {
                        report(new Message(Severity.Info, "Waiting for administrator permission..."));
                        result = Program.RunAllUsersHelper(opts, false, owner);
                        // The helper's messages come back in one batch when it finishes and are
                        // replayed into the log.
                        foreach (Message m in result.Messages) report(m);
                        if (result.ExitCode == ExitCodes.Success)
                        {
                            // After a successful elevated install, the per-user cleanup reports
                            // live into the log and adds to the same result object.
                            result.OnMessage = report;
                            Engine.CleanUpUserSide(result);
                        }
                    }
                    else result = Engine.Install(scope, report, true);
                }
                catch (Exception ex)
                {
                    // Any exception becomes a Failed result, so InstallDone always runs and the
                    // finish page always shows.
                    result = new OperationResult();
                    result.Fail(ExitCodes.Failed, ex.Message);
                }
                BeginInvoke(new Action(() => { InstallDone(scope, result); }));
            });
            t.IsBackground = true;
            // The worker runs in a single-threaded apartment and as a background thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        void InstallDone(InstallScope scope, OperationResult r)
        {
            // Only the Success exit code counts as installed; that decides the finish text, the
            // options shown and what FinishAndClose does.
            installed = (r.ExitCode == ExitCodes.Success);
            installedScope = scope;
            ExitCode = r.ExitCode;
            // The finish page shows the full message list from the result.
            finishLog.Text = string.Join(Environment.NewLine, r.Messages.Select(m => m.ToString()));
            if (installed)
            {
                finishTitle.Text = "DWG Sheet Stream is ready";
                finishText.Text = "Open DWG Sheet Stream from the Windows Start menu, or start AutoCAD: with no drawing open, click the DWG Sheet Stream icon on the Quick Access Toolbar (top left) or open the Application menu (the A button). In a drawing, use Add-ins > DWG Sheet Stream or type ELDERIX."
                    + (scope == InstallScope.CurrentUser ? "\n\nAutoCAD asks once whether to load ELDERIX.ZeroDoc.R26.dll; click Always Load." : "");
                // The first plain product is stored in the checkbox's Tag so FinishAndClose
                // launches the same program the label names.
                AcadProduct plain = acad.FirstOrDefault(a => a.IsPlainAutoCad);
                cbStartAcad.Visible = plain != null;
                if (plain != null)
                {
                    cbStartAcad.Text = "Start " + plain.Name + " now";
                    cbStartAcad.Tag = plain;
                }
                cbTutorial.Visible = true;
            }
            else
            {
                // AutoCadRunning gets the close-first title; every other failure gets the generic
                // one.
                finishTitle.Text = r.ExitCode == ExitCodes.AutoCadRunning ? "Close AutoCAD and DWG Sheet Stream first" : "Setup could not finish";
                finishText.Text = "Read the messages below, fix the problem and run setup again.";
                cbStartAcad.Visible = false;
                cbTutorial.Visible = false;
            }
            // Page 4 reads installed for its header, so the fields above must be set before
            // switching.
            ShowPage(4);
        }

        void FinishAndClose()
        {
            if (installed)
            {
                // The tutorial only opens if the help file exists in the support folder of the
                // scope that was installed; any failure is logged and setup still closes.
                if (cbTutorial.Visible && cbTutorial.Checked)
                {
                    string html = Path.Combine(Paths.SupportDir(installedScope), "Help", Product.TutorialPage);
                    try { if (File.Exists(html)) OpenAsUser(html); }
                    catch (Exception ex) { Log.Write("Could not open tutorial: " + ex.Message); }
                }
                AcadProduct plain = cbStartAcad.Tag as AcadProduct;
                // The launch needs the checkbox visible and checked plus a stored product; launch
                // errors are only logged.
                if (cbStartAcad.Visible && cbStartAcad.Checked && plain != null)
                {
                    try { OpenAsUser(plain.Exe); }
                    catch (Exception ex) { Log.Write("Could not start AutoCAD: " + ex.Message); }
                }
            }
            // On page 4 OnFormClosing neither prompts nor cancels, so this close always goes
            // through.
            Close();
        }

        static void OpenAsUser(string path)
        {
            // The setup itself can be running as administrator; opening AutoCAD or a help page
            // that way would start those programs elevated, which breaks their folder access.
            if (Native.IsElevated())
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), Native.QuoteArg(path)) { UseShellExecute = false });
            else
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }

        /// <summary>
        /// Page 3 refuses every close, whatever the reason; pages 0 to 2 ask first only when the
        /// user closes the form; page 4 closes without asking.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (page == 3) { e.Cancel = true; return; }
            // Ask for confirmation from any non-final page (including Ready, so a user who
            // reviews the plug-in checks and hits X is not silently treated as cancelled).
            if (page < 3 && e.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show(this, "Exit DWG Sheet Stream Setup? Nothing has been installed.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { e.Cancel = true; return; }
            // When this close is allowed, ExitCode keeps its last value: Cancelled before any
            // install, otherwise the install's result.
            base.OnFormClosing(e);
        }
    }
}
