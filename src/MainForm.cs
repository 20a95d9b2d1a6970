/*
 * Builds and launches a native Windows executable from the player's own game files. The
 * constructor lays out every control on a content panel, with an update banner docked above it,
 * and a 150 ms timer calls OnTick, which drains a locked line queue into the log box and the log
 * file, moves the progress bar and polls the running game. A build runs each pipeline step as its
 * own PowerShell process: FirstStale compares the stored "done.<id>" fingerprints with
 * Pipeline.Fingerprints to choose the first step, RunStep starts a step, StepExited records it and
 * chains to the next one, and Finish closes the log and starts the game on success. Update checks
 * run on a background thread and hand their result back with BeginInvoke, and the report methods
 * gather scrubbed logs and chosen files into zips under logs\.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Infamous2Launcher
{
    /// <summary>
    /// The launcher window: the game files and the build tools on top, the build and
    /// its output below (appended line by line, most recent last).
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Longest accepted folder path, in characters: past this length the build's
        /// deepest files pass Windows' 260 character path limit and the compiler fails.
        /// </summary>
        public const int MaxRootLength = 150;

        /// <summary>
        /// The game folder. Every path here is built from it: build\, logs\, tools\, analysis\,
        /// savestates\ and gamedata\, and State and Pipeline are created from it as well.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Command-line options. Updated, UpdateFailed and UpdateLog describe an update the updater
        /// has just applied, and WingetDryRun turns prerequisite installs into log lines only. The
        /// whole object is also passed to Prereqs.Detect and GameFilesForm.
        /// </summary>
        private readonly Options opts;
        /// <summary>
        /// Paths of the imported game files. Present gates building, and TargetEboot, LibsrePath,
        /// DiscGame and TitleId feed RefreshUi and the encrypted-data checks.
        /// </summary>
        private readonly GameFiles files;
        /// <summary>
        /// Step fingerprints, marker checks and moved-folder detection for Pipeline.Steps;
        /// FirstStale, OnlyMoved and RunStep all read it.
        /// </summary>
        private readonly Pipeline pipe;
        /// <summary>
        /// Keys read and written here: "done.&lt;step&gt;" (fingerprint of the last good run),
        /// "root.&lt;step&gt;" (the folder it ran in), "failed", "update.check", "update.skip",
        /// "update.notified", "update.installed", "eboot.id", "eboot.sha1" and "last.play".
        /// </summary>
        private readonly State state;
        /// <summary>
        /// Result of the last Prereqs.Detect. It starts empty, and RefreshUi treats an empty list
        /// as tools not ready, so Build stays disabled until DetectPrereqs has run.
        /// </summary>
        private List<Prereq> prereqs = new List<Prereq>();

        // controls
        private readonly Label lblFiles = new Label(), lblStep = new Label(), lblElapsed = new Label(), lblHint = new Label();
        /// <summary>
        /// btnMain changes meaning with the state: its text ("Play", "Build and play", "Continue
        /// build", "Retry") is set by RefreshUi, and MainAction decides what to do by reading that
        /// text.
        /// </summary>
        private readonly Button btnFiles = new Button(), btnMain = new Button(), btnCancel = new Button(), btnRebuild = new Button(),
            btnLogs = new Button(), btnFolder = new Button(), btnRecheck = new Button(), btnReport = new Button();
        private readonly LinkLabel lnkOldBuild = new LinkLabel();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly TextBox txtLog = new TextBox();
        private readonly TableLayoutPanel tblPre = new TableLayoutPanel();
        /// <summary>
        /// A window-thread timer, so OnTick can touch controls directly. It is started in the
        /// constructor and never stopped while the window lives.
        /// </summary>
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();

        // build state
        private Process proc;
        /// <summary>
        /// stepIndex stays -1 while no step runs. Flush parses progress lines and OnTick moves the
        /// bar only while it is 0 or more. runFrom is the step a run began at.
        /// </summary>
        private int stepIndex = -1, runFrom;
        /// <summary>
        /// cancelling is set by CancelRun or OnClosing and read by StepExited and Finish, so a
        /// killed step ends the run without a "failed" entry. building gates most buttons,
        /// ChooseFiles, StartUpdate and the update dialog.
        /// </summary>
        private bool cancelling, building;
        private DateTime runStart, stepStart;
        /// <summary>
        /// Fraction from 0 to 1 of the current step, taken from the last "[done/total]" line Flush
        /// saw. RunStep resets it to 0.
        /// </summary>
        private double stepFrac;
        /// <summary>
        /// Per-step fingerprints from the last FirstStale or StepExited. OnlyMoved reads this array
        /// without refreshing it, so FirstStale must have run before it.
        /// </summary>
        private string[] fps;
        /// <summary>
        /// Open only between StartBuild and Finish. Flush writes to it only while it is non-null,
        /// so lines appended outside a build reach the box alone.
        /// </summary>
        private StreamWriter logFile;
        private string logPath;
        /// <summary>
        /// Guards queue, tail and stepLines, which the process output handlers fill from
        /// thread-pool threads while the window thread reads them.
        /// </summary>
        private readonly object qLock = new object();
        /// <summary>
        /// Lines waiting for the next Flush. Both Append and the child-process handlers add to it,
        /// so everything keeps one order.
        /// </summary>
        private readonly List<string> queue = new List<string>();
        /// <summary>
        /// A rolling window of recent lines for the failure message. Enqueue keeps it between 201
        /// and 400 entries once it has filled.
        /// </summary>
        private readonly List<string> tail = new List<string>();

        // the game
        private Process game;
        /// <summary>
        /// Start time of the current play session, shown as "playing ..." by OnTick.
        /// </summary>
        private DateTime gameStart;

        // update check
        private readonly Panel content = new Panel();
        /// <summary>
        /// Holds lblBanner and four buttons. It stays hidden until ShowBanner, and its height is
        /// added to the window while it shows.
        /// </summary>
        private readonly Panel banner = new Panel();
        private readonly Label lblBanner = new Label();
        private readonly Label lblVersion = new Label();
        private readonly Button btnCheckUpd = new Button();
        private readonly CheckBox chkUpd = new CheckBox();
        /// <summary>
        /// The release found to be newer than this launcher, or null. CheckDone sets and clears it;
        /// the banner and dialog code return early when it is null.
        /// </summary>
        private ReleaseInfo latest;
        /// <summary>
        /// checking stops overlapping update checks. pendingDialog defers the update dialog to the
        /// next Activated event. bannerGrown records whether showing the banner made the window
        /// taller, so HideBanner shrinks it only in that case.
        /// </summary>
        private bool checking, pendingDialog, bannerGrown;
        /// <summary>
        /// toolkitOk holds the player's consent, given in this StartBuild, to download the toolkit;
        /// it reaches only the "setup" step. stepOnlyMoved marks a step that runs again only
        /// because the folder moved, which keeps the steps after it.
        /// </summary>
        private bool toolkitOk, stepOnlyMoved;

        /// <summary>
        /// Win32 call used by CanShowUpdateDialog. A window owned by this one that is shown modally
        /// disables it, so a false result means another dialog is open.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        /// <summary>
        /// Builds the whole window in code. Nothing checks the network or the build until Shown
        /// fires OnShown.
        /// </summary>
        public MainForm(string root, Options opts)
        {
            this.root = root;
            this.opts = opts;
            files = new GameFiles(root);
            pipe = new Pipeline(root, files);
            state = new State(root);

            Text = "inFamous 2 -- PC launcher v" + AppInfo.Version;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(1000, 760);
            MinimumSize = new Size(820, 640);
            StartPosition = FormStartPosition.CenterScreen;
            // ExtractAssociatedIcon can throw, for example on an odd executable path; the window
            // then keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Controls are placed for a 1000x760 client area, and their anchors keep them in place
            // as the window is resized above the 820x640 minimum.
            content.Bounds = new Rectangle(0, 0, 1000, 760);
            var c = content.Controls;
            var title = new Label
            {
                Text = "inFamous 2 -- native PC build (static recompilation)",
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                Left = 14, Top = 10, Width = 780, Height = 32
            };
            var sub = new Label
            {
                Text = "Builds a Windows executable from your own copy of the game (BCUS98125, update 1.04; European copies: beta) and starts it. No emulator; no game files included.",
                Left = 16, Top = 44, Width = 830, Height = 20,
                ForeColor = SystemColors.GrayText
            };
            c.Add(title);
            c.Add(sub);

            lblVersion.Text = "launcher v" + AppInfo.Version;
            lblVersion.SetBounds(800, 4, 188, 16);
            lblVersion.TextAlign = ContentAlignment.TopRight;
            lblVersion.ForeColor = SystemColors.GrayText;
            lblVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCheckUpd.Text = "Check for updates";
            btnCheckUpd.SetBounds(852, 20, 136, 26);
            btnCheckUpd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // A manual check passes true, so CheckDone always answers in a message box, even for
            // "up to date" or a failed request.
            btnCheckUpd.Click += delegate { CheckForUpdates(true); };
            chkUpd.Text = "Check at startup";
            chkUpd.SetBounds(856, 48, 132, 20);
            chkUpd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Ticked unless the environment switch is set or the state holds "0" for update.check.
            // Any other stored value, or none, counts as on.
            chkUpd.Checked = !Updates.OffByEnv && state.Get("update.check") != "0";
            if (Updates.OffByEnv) chkUpd.Enabled = false;
            new ToolTip().SetToolTip(chkUpd, Updates.OffByEnv
                ? "Off: INF2L_NO_UPDATE_CHECK=1 is set."
                : "At startup, ask GitHub whether a newer release exists (one request to api.github.com; nothing about you is sent).");
            chkUpd.CheckedChanged += delegate
            {
                // Ticked stores null and unticked stores "0", matching the test for "0" here and
                // in OnShown.
                state.Set("update.check", chkUpd.Checked ? null : "0");
                Append("update check at startup: " + (chkUpd.Checked ? "on" : "off"));
            };
            c.Add(lblVersion);
            c.Add(btnCheckUpd);
            c.Add(chkUpd);

            var gbFiles = new GroupBox
            {
                Text = "1. Your game files", Left = 12, Top = 70, Width = 976, Height = 64,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            lblFiles.SetBounds(12, 22, 820, 36);
            lblFiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnFiles.Text = "Choose...";
            btnFiles.SetBounds(860, 22, 104, 28);
            btnFiles.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnFiles.Click += delegate { ChooseFiles(); };
            gbFiles.Controls.Add(lblFiles);
            gbFiles.Controls.Add(btnFiles);
            c.Add(gbFiles);

            var gbPre = new GroupBox
            {
                Text = "2. Build tools", Left = 12, Top = 140, Width = 976, Height = 217,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            tblPre.SetBounds(10, 20, 954, 161);
            tblPre.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Three columns: a fixed 300 px tool name, the status taking the rest of the width,
            // and a fixed 90 px column for an Install or Update button.
            tblPre.ColumnCount = 3;
            tblPre.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300f));
            tblPre.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tblPre.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            btnRecheck.Text = "Check again";
            btnRecheck.SetBounds(10, 183, 104, 26);
            // Re-detection rebuilds the table, and RefreshUi then re-evaluates whether Build may
            // be pressed.
            btnRecheck.Click += delegate { DetectPrereqs(); RefreshUi(); };
            gbPre.Controls.Add(tblPre);
            gbPre.Controls.Add(btnRecheck);
            c.Add(gbPre);

            var gbBuild = new GroupBox
            {
                Text = "3. Build and play", Left = 12, Top = 363, Width = 976, Height = 339,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            lblStep.SetBounds(12, 22, 700, 20);
            lblStep.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblStep.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblElapsed.SetBounds(720, 22, 244, 20);
            lblElapsed.TextAlign = ContentAlignment.TopRight;
            lblElapsed.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.SetBounds(12, 46, 952, 20);
            // The bar counts in thousandths of the summed step weights. RefreshUi and OnTick both
            // scale their fraction to 0..1000.
            bar.Maximum = 1000;
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.WordWrap = false;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.Font = new Font("Consolas", 8.5f);
            txtLog.BackColor = Color.FromArgb(24, 24, 24);
            txtLog.ForeColor = Color.Gainsboro;
            txtLog.SetBounds(12, 72, 952, 257);
            txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gbBuild.Controls.AddRange(
                new Control[] { lblStep, lblElapsed, bar, txtLog });
            c.Add(gbBuild);

            // Baseline y of the bottom button row. The smaller buttons sit 6 px lower so they
            // centre on the taller main button.
            int by = 712;
            btnMain.SetBounds(808, by, 180, 38);
            btnMain.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnMain.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnMain.Click += delegate { MainAction(); };
            btnCancel.Text = "Cancel";
            btnCancel.SetBounds(712, by + 6, 90, 30);
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Click += delegate { CancelRun(); };
            btnRebuild.Text = "Rebuild";
            btnRebuild.SetBounds(12, by + 6, 90, 30);
            btnRebuild.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnRebuild.Click += delegate { Rebuild(); };
            btnLogs.Text = "Open logs";
            btnLogs.SetBounds(108, by + 6, 90, 30);
            btnLogs.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnLogs.Click += delegate { OpenFolder(Path.Combine(root, "logs"), null); };
            btnFolder.Text = "Open game folder";
            btnFolder.SetBounds(204, by + 6, 120, 30);
            btnFolder.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // With a built executable, Explorer opens with build\infamous2.exe selected; otherwise
            // it opens the game folder itself.
            btnFolder.Click += delegate { OpenFolder(root, File.Exists(ExePath) ? ExePath : null); };
            btnReport.Text = "Report a problem";
            btnReport.SetBounds(330, by + 6, 102, 30);
            btnReport.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnReport.Click += delegate { SaveReport(); };
            new ToolTip().SetToolTip(btnReport,
                "Packs a report for GitHub into logs\\report-<date>.zip (eu-report-... for a European copy): your EBOOT and libsre identity, "
                + "the build state and your newest logs (your user folder and names replaced), and if you choose, your F8 screenshots, "
                + "game saves and newest save state. Then opens a new issue filled in with what you wrote: drag the .zip into it.");
            // The link and lblHint share one spot. RefreshUi makes the link visible only when the
            // tools are ready, the build is stale and an older executable exists, and then the
            // hint stays empty.
            lnkOldBuild.Text = "Play the existing build without updating it";
            lnkOldBuild.SetBounds(434, by + 12, 270, 20);
            lnkOldBuild.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkOldBuild.LinkClicked += delegate { LaunchGame(); };
            lblHint.SetBounds(434, by + 12, 272, 20);
            lblHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblHint.ForeColor = SystemColors.GrayText;
            c.AddRange(
                new Control[] { btnMain, btnCancel, btnRebuild, btnLogs, btnFolder, btnReport, lnkOldBuild, lblHint });

            // Enter presses the main button, whatever it currently reads.
            AcceptButton = btnMain;

            banner.Bounds = new Rectangle(0, 0, 1000, 44);
            banner.BackColor = Color.FromArgb(255, 236, 170);
            banner.Visible = false;
            lblBanner.SetBounds(14, 0, 520, 44);
            lblBanner.TextAlign = ContentAlignment.MiddleLeft;
            lblBanner.AutoEllipsis = true;
            lblBanner.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblBanner.ForeColor = Color.FromArgb(60, 40, 0);
            lblBanner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            banner.Controls.Add(lblBanner);
            // Buttons are placed right to left from a 12 px right margin with 6 px gaps: Later at
            // 918, Skip this version at 788, Release notes at 676 and Update now at 570, so on
            // screen they read Update now, Release notes, Skip, Later.
            int bx = 1000 - 12;
            foreach (var btn in new[] { new { T = "Later", W = 70 }, new { T = "Skip this version", W = 124 },
                new { T = "Release notes", W = 106 }, new { T = "Update now", W = 100 } })
            {
                bx -= btn.W;
                var b = new Button
                {
                    Text = btn.T, Left = bx, Top = 8, Width = btn.W, Height = 28,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    BackColor = SystemColors.Control, UseVisualStyleBackColor = true
                };
                // A local copy of the text gives each handler its own value. BannerAction matches
                // these exact strings, so renaming a button here changes what it does.
                string which = btn.T;
                b.Click += delegate { BannerAction(which); };
                banner.Controls.Add(b);
                bx -= 6;
            }
            Controls.Add(banner);
            Controls.Add(content);
            // Docking is laid out in z-order. Bringing content to the front lets the top-docked
            // banner take its strip first, and the Fill panel takes what is left below it.
            banner.Dock = DockStyle.Top;
            content.Dock = DockStyle.Fill;
            content.BringToFront();

            // A dialog that CheckDone had to postpone is shown when the window is next activated
            // and idle. BeginInvoke lets activation finish before the modal dialog opens.
            Activated += delegate
            {
                if (pendingDialog && CanShowUpdateDialog())
                {
                    pendingDialog = false;
                    BeginInvoke(new Action(ShowUpdateDialog));
                }
            };

            // The 150 ms period sets how often the log box, the progress bar and the game poll
            // update.
            tick.Interval = 150;
            tick.Tick += delegate { OnTick(); };
            tick.Start();
            FormClosing += OnClosing;
            Shown += delegate { OnShown(); };
        }

        /// <summary>
        /// The built executable. "Play", the game-folder button, the "existing build" link and
        /// SameExe all depend on this path.
        /// </summary>
        private string ExePath { get { return Path.Combine(root, "build", "infamous2.exe"); } }

        /// <summary>
        /// Runs once, after the window first shows. The update request starts first so it runs in
        /// the background during the rest. Prerequisites are detected before RefreshUi so the tool
        /// rows and button states are right on first paint.
        /// </summary>
        private void OnShown()
        {
            Append("launcher v" + AppInfo.Version + ": " + root);
            if (Updates.OffByEnv) Append("update check: off (INF2L_NO_UPDATE_CHECK=1)");
            else if (state.Get("update.check") == "0") Append("update check: off (\"Check at startup\" is unticked)");
            else CheckForUpdates(false);
            // Temp cleanup runs on a thread-pool thread, away from the window thread.
            ThreadPool.QueueUserWorkItem(delegate { Updates.CleanTemp(); });
            // "update.installed" stays set until RefreshUi finds the build up to date. Until then
            // the step label reads as a rebuild notice.
            if (opts.Updated != null) state.Set("update.installed", AppInfo.Version);
            ShowUpdateLog();
            DetectPrereqs();
            RefreshUi();
            // Without game files, the chooser opens right after Shown returns, through
            // BeginInvoke.
            if (!files.Present)
            {
                BeginInvoke(new Action(ChooseFiles));
            }
            else if (opts.Updated != null && File.Exists(ExePath) && FirstStale() < Pipeline.Steps.Length)
            {
                BeginInvoke(new Action(delegate
                {
                    MessageBox.Show(this,
                        "The launcher was updated to v" + AppInfo.Version + " (from v" + opts.Updated + ").\r\n\r\nThe update changed the port's sources, so the game needs a rebuild: it takes a few minutes. Press \"Continue build\" (or Rebuild).\r\n\r\nYour game files, saves, settings and logs are kept.",
                        "inFamous 2 -- updated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            }
        }

        /// <summary>The updater's record of an update it applied: the result and the last lines of its log.</summary>
        private void ShowUpdateLog()
        {
            // Shows what the updater reported: the version change, a failed install, then the tail
            // of its log when a log path was passed.
            if (opts.Updated != null) Append("updated from v" + opts.Updated + " to v" + AppInfo.Version);
            if (opts.UpdateFailed) Append("the update was NOT installed (see below); this is still v" + AppInfo.Version);
            if (opts.UpdateLog == null) return;
            Append("update log: " + opts.UpdateLog);
            try
            {
                string[] lines = File.ReadAllLines(opts.UpdateLog);
                // Only the last 30 lines are shown; a 100-line log skips its first 70.
                foreach (string l in lines.Skip(Math.Max(0, lines.Length - 30))) Append("  | " + l);
            }
            catch (Exception e) { Append("  (could not read it: " + e.Message + ")"); }
        }

        /// <summary>One request to GitHub, off the window thread. A newer release appears as a banner;
        /// a manual check always answers, including "you have the latest".</summary>
        private void CheckForUpdates(bool manual)
        {
            // A second click while a request runs is ignored. The flag is cleared only in
            // CheckDone, together with re-enabling the button.
            if (checking) return;
            checking = true;
            btnCheckUpd.Enabled = false;
            Append("update check: asking " + Updates.ApiUrl);
            // A dedicated background thread, so a slow request neither blocks the window nor keeps
            // the process alive once the window closes.
            var t = new System.Threading.Thread(delegate()
            {
                ReleaseInfo r = null;
                string err = null;
                try { r = Updates.FetchLatest(10000); }
                catch (Exception e) { err = Updates.Describe(e); }
                try
                {
                    // The window may have closed while the request ran. Then the result is
                    // dropped, and a closing race in BeginInvoke is swallowed by the catch.
                    if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { CheckDone(r, err, manual); }));
                }
                catch { }
            });
            t.IsBackground = true;
            t.Name = "update check";
            t.Start();
        }

        /// <summary>
        /// Runs on the window thread, from the BeginInvoke in CheckForUpdates. An error string
        /// means r is null; otherwise r is the release FetchLatest returned.
        /// </summary>
        private void CheckDone(ReleaseInfo r, string err, bool manual)
        {
            checking = false;
            btnCheckUpd.Enabled = true;
            if (err != null)
            {
                Append("update check failed: " + err);
                if (manual) MessageBox.Show(this, "Could not reach GitHub to check for updates:\r\n\r\n" + err,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Not newer: the log says why the tag was ignored, checking for a draft or pre-release
            // first and then for a tag that SemVer.Valid rejects.
            if (!Updates.IsNewer(r))
            {
                Append("update check: v" + AppInfo.Version + " is up to date (latest release: " + r.Tag
                    + (r.Draft || r.Prerelease ? ", a draft or pre-release: ignored" : !SemVer.Valid(r.Tag) ? ", not a version number: ignored" : "")
                    + ")");
                if (manual) MessageBox.Show(this, "You have the latest version (v" + AppInfo.Version + ").",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Clearing latest and hiding the banner removes a banner left by an earlier check
                // that found a release now withdrawn.
                latest = null;
                HideBanner();
                return;
            }
            latest = r;
            Append("update available: " + Updates.Title(r) + " (you have v" + AppInfo.Version + ")");
            // A skipped version is only logged at startup. A manual check ignores "update.skip"
            // and offers it again.
            if (!manual && state.Get("update.skip") == r.Version)
            {
                Append("  you chose to skip " + r.Tag + "; \"Check for updates\" shows it again");
                return;
            }
            ShowBanner();
            // At startup the dialog appears once per version, because ShowUpdateDialog stores
            // "update.notified"; a manual check always shows it. When the window is busy,
            // pendingDialog hands it to the Activated handler.
            if (manual || state.Get("update.notified") != r.Version)
            {
                if (CanShowUpdateDialog()) ShowUpdateDialog();
                else pendingDialog = true;
            }
        }

        /// <summary>The update note may interrupt only an idle window the player is looking at.</summary>
        private bool CanShowUpdateDialog()
        {
            // Idle means no build, no running game, not minimized and no modal dialog open on top;
            // latest must also be set.
            return latest != null && !building && game == null && WindowState != FormWindowState.Minimized
                && IsHandleCreated && IsWindowEnabled(Handle);
        }

        /// <summary>
        /// The version is marked as notified before the dialog shows, so closing it any way counts
        /// as seen. Yes installs, Ignore skips, and any other result just logs "later".
        /// </summary>
        private void ShowUpdateDialog()
        {
            if (latest == null) return;
            state.Set("update.notified", latest.Version);
            DialogResult r;
            using (var f = new UpdateForm(latest, IsGitClone)) r = f.ShowDialog(this);
            if (r == DialogResult.Yes) StartUpdate();
            else if (r == DialogResult.Ignore) SkipVersion();
            else Append("update " + latest.Tag + ": later (the banner stays until you skip or install it)");
        }

        /// <summary>
        /// The text refreshes even when the banner is already visible, in case a later check found
        /// a newer release.
        /// </summary>
        private void ShowBanner()
        {
            lblBanner.Text = "Update available: " + Updates.Title(latest) + "   (you have v" + AppInfo.Version + ")";
            if (banner.Visible) return;
            banner.Visible = true;
            // Only a normal-state window grows, so the content area keeps its size. A maximized
            // window keeps its height, and bannerGrown stays false.
            if (WindowState == FormWindowState.Normal) { Height += banner.Height; bannerGrown = true; }
        }

        private void HideBanner()
        {
            if (!banner.Visible) return;
            banner.Visible = false;
            // Shrinks only if ShowBanner grew the window, and only while it is still in normal
            // state, so a window maximized since then keeps its height.
            if (bannerGrown && WindowState == FormWindowState.Normal) Height -= banner.Height;
            bannerGrown = false;
        }

        private void BannerAction(string which)
        {
            // No release known: any banner button just hides the banner.
            if (latest == null) { HideBanner(); return; }
            if (which == "Update now") StartUpdate();
            else if (which == "Release notes") OpenUrl(Updates.ReleasePage(latest));
            else if (which == "Skip this version") SkipVersion();
            else
            {
                HideBanner();
                Append("update " + latest.Tag + ": later (shown again at the next start)");
            }
        }

        /// <summary>
        /// Callers check latest for null first: ShowUpdateDialog and BannerAction both return early
        /// when it is null.
        /// </summary>
        private void SkipVersion()
        {
            state.Set("update.skip", latest.Version);
            Append("update " + latest.Tag + " skipped: not offered again at startup (\"Check for updates\" still shows it)");
            HideBanner();
        }

        /// <summary>Opens a URL in the default browser.</summary>
        public static void OpenUrl(string url)
        {
            // Failures to start the browser are swallowed; the caller gets no error.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>A git clone updates with `git pull`, not by installing a release zip over it.</summary>
        private bool IsGitClone
        {
            // .git is a folder in a normal clone and a file in a git worktree or submodule, so
            // both count.
            get { return Directory.Exists(Path.Combine(root, ".git")) || File.Exists(Path.Combine(root, ".git")); }
        }

        /// <summary>
        /// Order: guards, finding the Windows zip, download, checksum, extraction and plan,
        /// starting the updater, closing. Every failure after the work folder exists deletes it and
        /// returns with the launcher unchanged.
        /// </summary>
        private void StartUpdate()
        {
            if (latest == null) return;
            if (building) { MessageBox.Show(this, "Finish or cancel the build first, then update.", Text); return; }
            if (game != null) { MessageBox.Show(this, "Close the game first, then update.", Text); return; }
            if (IsGitClone)
            {
                MessageBox.Show(this, "This folder is a git clone: update it with git pull, then build the launcher with tools\\build_launcher.cmd.\r\n\r\n(Update now installs release zips; it would leave your clone with uncommitted changes.)", Text);
                return;
            }
            ReleaseAsset win = latest.WindowsZip;
            if (win == null || !Updates.DownloadAllowed(win.Url))
            {
                Append("update: " + (win == null ? "the release has no inFamous2Recomp-*-windows.zip" : "refusing the download address " + win.Url));
                MessageBox.Show(this, "This release has no Windows zip the launcher can install. Get it from the release page.", Text);
                OpenUrl(Updates.ReleasePage(latest));
                return;
            }
            // A per-second stamp makes each attempt's work folder and updater log name distinct.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string work = Path.Combine(Updates.TempRoot, latest.Version + "-" + stamp);
            string zipPath = Path.Combine(work, win.Name);
            Directory.CreateDirectory(work);
            Append("update: downloading " + win.Url);
            string sha;
            long bytes;
            using (var dlg = new DownloadForm(win, zipPath))
            {
                if (dlg.ShowDialog(this) != DialogResult.Yes)
                {
                    Append(dlg.Error != null ? "update: download failed: " + dlg.Error : "update: download cancelled");
                    if (dlg.Error != null) MessageBox.Show(this, "The download failed:\r\n\r\n" + dlg.Error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    TryDeleteDir(work);
                    return;
                }
                sha = dlg.Sha256;
                bytes = dlg.Bytes;
            }
            Append("update: downloaded " + bytes + " bytes, SHA-256 " + sha);
            // DigestSha256 yields null when GitHub lists no digest. The value is compared by exact
            // string equality with the hash DownloadForm reports.
            string expect = Updates.DigestSha256(win.Digest);
            if (expect != null)
            {
                if (expect != sha)
                {
                    Append("update: SHA-256 MISMATCH -- GitHub lists " + expect + "; the download is refused and deleted");
                    MessageBox.Show(this, "The download does not match the checksum GitHub lists for it, so it was not installed.\r\n\r\nExpected SHA-256 " + expect + "\r\nDownloaded " + sha + "\r\n\r\nTry again later.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    TryDeleteDir(work);
                    return;
                }
                Append("update: SHA-256 matches the digest GitHub lists for " + win.Name);
            }
            else
            {
                Append("update: GitHub lists no SHA-256 digest for " + win.Name + ": the download cannot be verified");
                // The default button is No, so pressing Enter declines an unverified install.
                if (MessageBox.Show(this, "GitHub lists no checksum for " + win.Name + ", so the download cannot be verified.\r\n\r\nSHA-256 of the download: " + sha + "\r\n\r\nInstall it anyway?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    Append("update: not installed (unverified download declined)");
                    TryDeleteDir(work);
                    return;
                }
                Append("update: installing the unverified download (you confirmed)");
            }

            Cursor = Cursors.WaitCursor;
            UpdatePlan plan;
            try
            {
                // An exception from Extract or MakePlan deletes the work folder and returns before
                // this method writes anything under root.
                string stage = Installer.Extract(zipPath, Path.Combine(work, "stage"));
                plan = Installer.MakePlan(root, stage, delegate(string s) { Append("update: " + s); });
            }
            catch (Exception e)
            {
                Cursor = Cursors.Default;
                Append("update: refused: " + e.Message);
                MessageBox.Show(this, "The update was not installed:\r\n\r\n" + e.Message + "\r\n\r\nNothing was changed.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                TryDeleteDir(work);
                return;
            }
            Cursor = Cursors.Default;

            // The backup goes into the work folder. Restart names the launcher in root that the
            // updater starts afterwards, and Pid identifies this process.
            plan.Backup = Path.Combine(work, "backup");
            plan.Restart = Path.Combine(root, "inFamous2Launcher.exe");
            plan.FromVersion = AppInfo.Version;
            plan.ToVersion = latest.Version;
            plan.Pid = Process.GetCurrentProcess().Id;
            plan.Log = Path.Combine(Updates.TempRoot, "update-" + stamp + ".log");
            string planPath = Path.Combine(work, "plan.txt");
            string exePath = Path.Combine(work, "inFamous2Launcher-updater.exe");
            try
            {
                plan.Save(planPath);
                // The running executable is copied into the work folder and the copy is started,
                // so the file that runs is not the launcher in root that the plan overwrites.
                File.Copy(Application.ExecutablePath, exePath, true);
                Process.Start(new ProcessStartInfo(exePath, "--apply-update \"" + planPath + "\"")
                    { UseShellExecute = false, WorkingDirectory = work });
            }
            catch (Exception e)
            {
                Append("update: could not start the updater: " + e.Message);
                MessageBox.Show(this, "Could not start the updater: " + e.Message + "\r\n\r\nNothing was changed.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                TryDeleteDir(work);
                return;
            }
            // Flush pushes the last lines to the box; no log file is open outside a build.
            // building is false here, so OnClosing closes without asking.
            Append("update: " + plan.Write.Count + " files to write, " + plan.Delete.Count + " to delete; the launcher closes now and restarts as " + latest.Tag);
            Flush();
            Close();
        }

        /// <summary>
        /// Errors are swallowed; a folder that cannot be removed is left behind.
        /// </summary>
        private static void TryDeleteDir(string d)
        {
            try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
        }

        // ------------------------------------------------------------------ game files ---

        private void ChooseFiles()
        {
            // Changing files during a build is refused without a message; the button is disabled
            // then anyway.
            if (building) return;
            using (var dlg = new GameFilesForm(files, opts))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { RefreshUi(); return; }
                string error = null;
                Cursor = Cursors.WaitCursor;
                lblStep.Text = "Copying your update files into game\\ ...";
                // Refresh paints the label before Import blocks the window thread while it copies.
                Refresh();
                try { Import(dlg.DiscGame, dlg.UpdateDir, dlg.EbootPath, dlg.LibsrePath); }
                catch (Exception e) { error = e.Message; }
                Cursor = Cursors.Default;
                if (error != null)
                {
                    Append("import failed: " + error);
                    MessageBox.Show(this, "Could not set up game\\:\r\n\r\n" + error, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    Append("game files set up in game\\ (disc linked from " + dlg.DiscGame + ")");
                }
            }
            RefreshUi();
        }

        /// <summary>
        /// Forwards the dialog's choices to GameSetup.Import together with this window's files and
        /// state.
        /// </summary>
        private void Import(string discGame, string updDir, string eboot, string libsre)
        {
            GameSetup.Import(files, state, discGame, updDir, eboot, libsre);
        }

        // ------------------------------------------------------------- prerequisites ---

        private void DetectPrereqs()
        {
            // The table is rebuilt from scratch. The old labels and buttons are disposed first,
            // because Controls.Clear alone only detaches them.
            prereqs = Prereqs.Detect(opts);
            tblPre.SuspendLayout();
            foreach (Control c in tblPre.Controls.Cast<Control>().ToArray()) c.Dispose();
            tblPre.Controls.Clear();
            tblPre.RowStyles.Clear();
            tblPre.RowCount = prereqs.Count;
            int row = 0;
            foreach (Prereq p in prereqs)
            {
                tblPre.RowStyles.Add(new RowStyle(SizeType.Absolute, 23f));
                tblPre.Controls.Add(new Label
                {
                    Text = p.Name, AutoSize = false, Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft
                }, 0, row);
                // Status text: "OK" with what was found, "TOO OLD" with the note, or "MISSING"
                // with the reason and an optional note.
                string s = p.Ok ? "OK  " + p.Found
                    : (p.Outdated ? "TOO OLD -- " + p.Note
                    : ("MISSING -- " + p.Why + (p.Note != null ? ". " + p.Note : "")));
                tblPre.Controls.Add(new Label
                {
                    Text = s, AutoSize = false, Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                    ForeColor = p.Ok ? Color.DarkGreen : Color.Firebrick
                }, 1, row);
                // A button appears only for a missing or outdated tool that has a winget id. Tag
                // carries the Prereq, so the handler reads it from the sender rather than from the
                // loop variable.
                if (!p.Ok && p.WingetId != null)
                {
                    var b = new Button
                    {
                        Text = p.Outdated ? "Update" : "Install", Dock = DockStyle.Fill,
                        Margin = new Padding(2, 0, 2, 1), Tag = p
                    };
                    b.Click += delegate(object sender, EventArgs e) { InstallPrereq((Prereq)((Button)sender).Tag); };
                    tblPre.Controls.Add(b, 2, row);
                }
                row++;
            }
            tblPre.ResumeLayout();
            foreach (Prereq p in prereqs)
                Append("prerequisite " + p.Id + ": " + (p.Ok ? "ok (" + p.Found + ")"
                    : "missing" + (p.Note != null ? " -- " + p.Note : "")));
        }

        // ---------------------------------------------------------------- running them ---

        private void InstallPrereq(Prereq p)
        {
            // The exact command is shown to the player before it runs. Without winget, the manual
            // install offer is made straight away.
            string cmd = Prereqs.WingetCommand(p);
            string wg = Prereqs.WingetExe();
            if (wg == null)
            {
                OfferManualInstall(p, "winget (App Installer) is not available on this PC.");
                return;
            }
            var r = MessageBox.Show(this,
                (p.Outdated
                    ? p.Name + " is too old: " + p.Note + ".\r\n\r\nInstall the current version over it with winget? This runs"
                    : p.Name + " is missing.\r\n\r\nInstall it with winget? This runs")
                + ", in a console window you can watch:\r\n\r\n    " + cmd + "\r\n\r\n"
                + "winget downloads it from its publisher and may ask you to accept its licence and to allow the installer (UAC)."
                + (opts.WingetDryRun ? "\r\n\r\n(dry run: the command is only written to the log)" : ""),
                "Install " + p.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (r != DialogResult.OK) { Append("install of " + p.Id + " declined"); return; }
            if (opts.WingetDryRun)
            {
                Append("[dry run] would run: " + cmd);
                return;
            }
            Append("running: " + cmd);
            string failReason = null;
            try
            {
                // cmd.exe runs with /v:on so !ERRORLEVEL! is read after winget finishes. It prints
                // the code, waits at pause so the player can read the console, and exits with that
                // code so ExitCode below is winget's.
                var psi = new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                    "/v:on /c \"" + cmd + " & set \"E=!ERRORLEVEL!\" & echo. & echo winget finished with exit code !E!. & pause & exit !E!\"")
                    { UseShellExecute = false };
                var pr = Process.Start(psi);
                try
                {
                    // The window is disabled while winget runs, and DoEvents keeps it painting.
                    // The disabled state also makes IsWindowEnabled false, so an update dialog
                    // waits.
                    Enabled = false;
                    while (!pr.WaitForExit(200)) Application.DoEvents();
                    Enabled = true;
                    // Non-zero codes are also shown as eight hex digits; -1 appears as 0xFFFFFFFF.
                    Append("winget exited with " + pr.ExitCode + (pr.ExitCode != 0 ? " (0x" + pr.ExitCode.ToString("X8") + ")" : ""));
                    if (pr.ExitCode != 0) failReason = "winget failed (exit code 0x" + pr.ExitCode.ToString("X8") + ").";
                }
                finally { pr.Dispose(); }
            }
            catch (Exception e)
            {
                // A start failure leaves the window enabled again before the error is logged.
                Enabled = true;
                Append("winget failed to start: " + e.Message);
                failReason = "winget could not be started (" + e.Message + ").";
            }
            // Detection runs again either way. If the tool is still not OK, the manual offer gives
            // winget's failure or a reason saying winget finished but the tool is still old or
            // missing.
            DetectPrereqs();
            RefreshUi();
            Prereq again = prereqs.FirstOrDefault(delegate(Prereq q) { return q.Id == p.Id; });
            if (again != null && !again.Ok) OfferManualInstall(again, failReason
                ?? (again.Outdated ? "winget finished, but the old version is still the one found." : "winget finished, but it is still not found."));
        }

        private void OfferManualInstall(Prereq p, string why)
        {
            // With no Url known, the player gets only a "do it yourself" message. Otherwise the
            // offer adds tool-specific hints for llvm, git and vs and can open the page.
            Append("manual install offered for " + p.Id + ": " + why);
            if (p.Url == null)
            {
                MessageBox.Show(this, why + "\r\n\r\nInstall " + p.Name + " yourself, then press \"Check again\".", Text);
                return;
            }
            var r = MessageBox.Show(this,
                why + "\r\n\r\nYou can install " + p.Name + " yourself instead:\r\n\r\n    " + p.Url
                + (p.Id == "llvm" ? "\r\n\r\nPick LLVM-<version>-win64.exe (version 19 or newer) and keep the default folder (Program Files\\LLVM)."
                    : p.Id == "git" ? "\r\n\r\nKeep the default folder (Program Files\\Git)."
                    : p.Id == "vs" ? "\r\n\r\nIn the installer, tick \"Desktop development with C++\"." : "")
                + "\r\n\r\nThen press \"Check again\". Open that page now?",
                "Install " + p.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes) OpenUrl(p.Url);
        }

        // -------------------------------------------------------------- build driving ---

        private int FirstStale()
        {
            // A step is stale when its stored fingerprint differs from the current one, its output
            // marker check fails, or it ran in another folder. The first stale index is returned,
            // or Steps.Length when every step is current. fps is refreshed as a side effect, and
            // OnlyMoved relies on it.
            fps = pipe.Fingerprints();
            for (int i = 0; i < Pipeline.Steps.Length; i++)
                if (state.Get("done." + Pipeline.Steps[i].Id) != fps[i] || !pipe.MarkerOk(i) || Moved(i) != null) return i;
            return Pipeline.Steps.Length;
        }

        private string Moved(int i)
        {
            // Null when the step last ran in this folder; otherwise whatever MovedFrom reports for
            // the recorded "root.<id>".
            return pipe.MovedFrom(i, state.Get("root." + Pipeline.Steps[i].Id));
        }

        private bool OnlyMoved(int i)
        {
            // True when only the folder changed: fingerprint and marker are fine, but Moved is
            // non-null.
            return state.Get("done." + Pipeline.Steps[i].Id) == fps[i] && pipe.MarkerOk(i) && Moved(i) != null;
        }

        /// <summary>
        /// Recomputes every label and button from files, prereqs, building, game and the state, and
        /// runs FirstStale when files are present.
        /// </summary>
        private void RefreshUi()
        {
            if (files.Present)
            {
                string path = files.TargetEboot;
                string name = "unknown EBOOT";
                try
                {
                    string known;
                    // The SHA-1 is cached by EbootSha1, so this lookup is cheap after the first
                    // time. Any exception leaves "unknown EBOOT".
                    if (Ps3Files.KnownEboots.TryGetValue(EbootSha1(path), out known)) name = known;
                }
                catch { }
                if (name == "unknown EBOOT" && Ps3Files.IsBeta(files.TitleId))
                    name = files.TitleId + " EBOOT (not known by SHA-1) -- beta";
                lblFiles.Text = "Disc: " + (state.Get("files.disc") ?? files.DiscGame)
                    + "\r\nEBOOT: " + name + "    libsre: " + (File.Exists(files.LibsrePath) ? "game\\firmware\\libsre.prx" : "lifted earlier");
                btnFiles.Text = "Change...";
            }
            else
            {
                lblFiles.Text = "Not set up yet: choose your disc, update 1.04, decrypted EBOOT.elf and libsre.prx.";
                btnFiles.Text = "Choose...";
            }
            // An empty prereq list counts as not ready, so Build stays disabled until detection
            // has found at least one tool.
            bool toolsOk = prereqs.Count > 0 && prereqs.All(delegate(Prereq p) { return p.Ok; });
            bool gamerun = game != null;
            btnCancel.Enabled = building;
            btnRebuild.Enabled = !building && !gamerun && files.Present && toolsOk;
            btnFiles.Enabled = !building && !gamerun;
            btnRecheck.Enabled = !building;
            lnkOldBuild.Visible = false;
            lblHint.Text = "";

            // While building or playing, the method returns early and leaves lblStep and the bar
            // to the build and game code.
            if (building)
            {
                btnMain.Text = "Building...";
                btnMain.Enabled = false;
                return;
            }
            if (gamerun)
            {
                btnMain.Text = "Running";
                btnMain.Enabled = false;
                lblHint.Text = "The game is running. Close it to come back here.";
                return;
            }

            int need = files.Present ? FirstStale() : 0;
            if (!files.Present)
            {
                btnMain.Text = "Build and play";
                btnMain.Enabled = false;
                lblHint.Text = "Choose your game files first (1).";
                return;
            }
            // "Play" requires both all steps current and the executable on disk; current
            // fingerprints with no executable still lead to a build.
            if (need == Pipeline.Steps.Length && File.Exists(ExePath))
            {
                btnMain.Text = "Play";
                btnMain.Enabled = true;
                lblStep.Text = "Ready: the build is up to date.";
                // The update notice ends as soon as the build is current again.
                if (state.Get("update.installed") != null) state.Set("update.installed", null);
                bar.Value = 1000;
                lblHint.Text = "Built " + File.GetLastWriteTime(ExePath).ToString("g") + ".";
            }
            else
            {
                // "Retry" while a failure is recorded, "Continue build" when some steps are done,
                // else "Build and play". Without ready tools the button is disabled and the hint
                // points at the tools list.
                btnMain.Text = state.Get("failed") != null ? "Retry" : (need > 0 ? "Continue build" : "Build and play");
                btnMain.Enabled = toolsOk;
                if (!toolsOk) lblHint.Text = "Install the missing build tools first (2).";
                else if (File.Exists(ExePath)) lnkOldBuild.Visible = true;
                lblStep.Text = need == 0
                    ? "Not built yet (" + Pipeline.Steps.Length + " steps; the first build takes a while)."
                    : "Next: step " + (need + 1) + " of " + Pipeline.Steps.Length + ", " + Pipeline.Steps[need].Title + ".";
                if (state.Get("update.installed") != null && File.Exists(ExePath))
                    lblStep.Text = "Updated to v" + state.Get("update.installed") + ": the game needs a rebuild (a few minutes). Your saves and settings are kept.";
                // With hypothetical step weights 1, 1 and 2 and need 2, the bar shows 1000 x 2 / 4
                // = 500.
                bar.Value = (int)(1000.0 * DoneWeight(need) / TotalWeight());
            }
        }

        /// <summary>SHA-1 of the target EBOOT, recomputed only when its identity changes.</summary>
        private string EbootSha1(string path)
        {
            // The SHA-1 is reused while Util.Identity returns the same value as last time;
            // otherwise the file is hashed again and both keys are stored.
            string id = Util.Identity(path);
            if (state.Get("eboot.id") == id && state.Get("eboot.sha1") != null) return state.Get("eboot.sha1");
            string sha = Util.Sha1File(path);
            state.V["eboot.id"] = id;
            state.Set("eboot.sha1", sha);
            return sha;
        }

        private static double TotalWeight()
        {
            // Sum of all step weights, the denominator for the progress bar in RefreshUi and
            // OnTick.
            return Pipeline.Steps.Sum(delegate(StepDef s) { return s.Weight; });
        }

        private static double DoneWeight(int upTo)
        {
            // Sum of the weights of steps 0 to upTo-1, that is, the steps finished before step
            // upTo.
            double d = 0;
            for (int i = 0; i < upTo; i++) d += Pipeline.Steps[i].Weight;
            return d;
        }

        private void MainAction()
        {
            // Only RefreshUi sets "Play", and only when the build is current and the executable
            // exists; every other text starts a build.
            if (btnMain.Text == "Play") { LaunchGame(); return; }
            StartBuild(false);
        }

        private void Rebuild()
        {
            // Confirming leads to StartBuild(true), which clears every "done.<id>" so step 0 runs
            // and all steps after it follow.
            if (MessageBox.Show(this, "Run every step again, from fetching the toolkit to compiling? (The first build's time again.)",
                "Rebuild", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            StartBuild(true);
        }

        /// <summary>Empty when the folder will work for the build and the game; otherwise the reasons, as one message.</summary>
        public static string FolderProblem(string root)
        {
            // Collects every reason at once, so the player sees all the problems in one message.
            var why = new List<string>();
            try
            {
                // An encoder with an exception fallback throws on the first character the ANSI
                // code page cannot represent, instead of writing '?' in its place.
                Encoding ansi = Encoding.GetEncoding(Encoding.Default.CodePage,
                    EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                ansi.GetBytes(root);
            }
            catch (EncoderFallbackException)
            {
                why.Add("Its path has letters that Windows' code page for programs that are not Unicode (" + Encoding.Default.WebName + ") cannot spell, and the game opens its files through that code page: it would not find them.");
            }
            if (root.IndexOfAny(new[] { '[', ']' }) >= 0)
                why.Add("Its path has square brackets [ ]; the build's PowerShell scripts read them as a wildcard pattern and cannot find the folder. Use round brackets ( ) or none.");
            // Example: a 151-character root adds this reason, while exactly 150 passes.
            if (root.Length > MaxRootLength)
                why.Add("Its path is " + root.Length + " characters long; above " + MaxRootLength + " the build's deepest files pass Windows' 260-character path limit and the compiler fails.");
            if (why.Count == 0) return null;
            // Suggests a folder on the same drive, falling back to C:\ when there is no root.
            string system = Path.GetPathRoot(root) ?? @"C:\";
            string suggested = Path.Combine(system, @"Games\inFamous2Recomp");
            return "This folder will not work for the build or the game:\r\n\r\n    " + root + "\r\n\r\n- " + string.Join("\r\n- ", why.ToArray())
                + "\r\n\r\nMove the whole folder somewhere short with plain letters, for example " + suggested + " (spaces are fine), and start the launcher from there.";
        }

        /// <summary>
        /// Checks run in order: folder (logged, not blocking), AVX2, free space and toolkit
        /// consent. Any decline returns before state or logs change.
        /// </summary>
        private void StartBuild(bool all)
        {
            if (building) return;
            string locIssue = FolderProblem(root);
            if (locIssue != null) Append("folder check: " + locIssue.Replace("\r\n", " "));
            if (Cpu.KnownNoAvx2)
            {
                Append("processor: " + Cpu.Name + " has no AVX2 (the game needs it)");
                var r = MessageBox.Show(this, Cpu.Help + "\r\n\r\nBuild anyway?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(root));
                // Asks below 12 GiB free. The figure shown is whole GiB, rounded down, so 11.9 GiB
                // free reads "11 GB".
                if (drive.AvailableFreeSpace < 12L * 1024 * 1024 * 1024)
                {
                    var r = MessageBox.Show(this, "Only " + (drive.AvailableFreeSpace >> 30)
                        + " GB free on " + drive.Name + ". The build needs about 5 GB, and the game's first start installs about 2.5 GB more. Continue?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (r != DialogResult.Yes) return;
                }
            }
            catch { }
            // the toolkit is downloaded only after the player agrees to it
            toolkitOk = false;
            // Consent is asked only when Toolkit.NeedsDownload says the toolkit is absent;
            // declining changes nothing.
            if (Toolkit.NeedsDownload(root))
            {
                using (var ask = new ToolkitAskForm())
                {
                    if (ask.ShowDialog(this) != DialogResult.OK)
                    {
                        Append("the toolkit download was declined: nothing was changed (Build and play asks again)");
                        return;
                    }
                }
                toolkitOk = true;
                Append("toolkit download allowed: " + Toolkit.Url);
            }
            // A plain build resumes at the first stale step, and a rebuild at step 0.
            runFrom = all ? 0 : FirstStale();
            // Removing the keys through V makes every step stale. The Set call just below, with
            // the failed entry cleared, follows this.
            if (all) foreach (StepDef s in Pipeline.Steps) state.V.Remove("done." + s.Id);
            state.Set("failed", null);
            // Nothing stale: the game starts without a log file or a build run.
            if (runFrom >= Pipeline.Steps.Length) { LaunchGame(); return; }

            Directory.CreateDirectory(Path.Combine(root, "logs"));
            logPath = Path.Combine(root, "logs", "launcher-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            // A new timestamped log per run, UTF-8 without a byte order mark. It stays open until
            // Finish.
            logFile = new StreamWriter(logPath, false, new UTF8Encoding(false));
            building = true;
            cancelling = false;
            runStart = DateTime.Now;
            // Only the box is cleared; tail keeps older lines, and queue keeps lines not yet
            // flushed.
            txtLog.Clear();
            Append("log file: " + logPath);
            if (runFrom > 0)
                Append("steps 1-" + runFrom + " are up to date: starting at step "
                    + (runFrom + 1) + " (" + Pipeline.Steps[runFrom].Id + ")");
            RefreshUi();
            RunStep(runFrom);
        }

        /// <remarks>The lines the current step printed, kept apart from the log box's own buffer (tail)</remarks>
        private readonly List<string> stepLines = new List<string>();

        private void RunStep(int i)
        {
            // Resets per-step progress and timing before anything else, since OnTick reads these
            // on the next tick.
            stepIndex = i;
            stepFrac = 0;
            stepStart = DateTime.Now;
            StepDef s = Pipeline.Steps[i];
            // Must be evaluated before "done.<id>" is cleared below, because OnlyMoved tests that
            // key.
            stepOnlyMoved = OnlyMoved(i);
            // this step's diagnostics only
            lock (qLock) stepLines.Clear();
            // A moved-only step that SkipMovedBuild accepts is not run. Its folder is recorded,
            // and the run jumps to the next stale step, or finishes.
            if (stepOnlyMoved && pipe.SkipMovedBuild(i, Moved(i), Append))
            {
                state.V["root." + s.Id] = Path.GetFullPath(root).TrimEnd('\\');
                state.Save();
                int next = FirstStale();
                // next != i stops this from recursing into the same step forever when it still
                // counts as stale.
                if (next < Pipeline.Steps.Length && next != i) RunStep(next); else Finish(true, null);
                return;
            }
            if (stepOnlyMoved)
                Append("the folder moved (step " + s.Id + " ran in " + Moved(i) + "): running it again here; the steps after it keep their results");
            // Clearing the key before the run makes an interrupted or killed step count as stale
            // next time.
            state.Set("done." + s.Id, null);
            // A real re-run invalidates every later step. A moved-only re-run keeps them, and
            // StepExited finds the next stale one.
            if (!stepOnlyMoved)
                for (int j = i + 1; j < Pipeline.Steps.Length; j++) state.V.Remove("done." + Pipeline.Steps[j].Id);
            state.Save();
            lblStep.Text = "Step " + (i + 1) + " of " + Pipeline.Steps.Length + ": " + s.Title;
            Append("");
            Append("===== step " + (i + 1) + "/" + Pipeline.Steps.Length + ": " + s.Id + " -- " + s.Title + " =====");

            // build.ps1 runs one step per process, selected by -Step with the step id, and its
            // output is captured instead of shown in a console.
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(root, @"tools\build.ps1") + "\" -Step " + s.Id)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = root,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                StandardErrorEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            };
            // The child gets PATH and tool variables from the detected prereqs rather than the
            // launcher's own environment.
            psi.EnvironmentVariables["PATH"] = Prereqs.ChildPath(prereqs);
            Prereqs.SetToolEnv(psi, prereqs);
            // Unbuffered Python output arrives line by line, so the log and the progress bar move
            // live.
            psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            // output may hold characters the console code page cannot spell: never crash on them
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PYTHONIOENCODING")))
                psi.EnvironmentVariables["PYTHONIOENCODING"] = ":replace";
            // With this status format, ninja starts each line with "[done/total] ", which Flush
            // parses into stepFrac.
            psi.EnvironmentVariables["NINJA_STATUS"] = "[%f/%t] ";
            // The download permission reaches only the "setup" step, and only after this run's
            // consent.
            if (toolkitOk && s.Id == "setup") psi.EnvironmentVariables["IF2_TOOLKIT_DOWNLOAD"] = "yes";
            try
            {
                proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                proc.OutputDataReceived += delegate(object o, DataReceivedEventArgs e)
                {
                    // The output handlers run on thread-pool threads. Each line goes into
                    // stepLines for this step's error scan, and into the shared queue for display.
                    if (e.Data != null) { lock (qLock) stepLines.Add(e.Data); Enqueue(e.Data); }
                };
                proc.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e)
                {
                    if (e.Data != null) { lock (qLock) stepLines.Add(e.Data); Enqueue(e.Data); }
                };
                // Exited is raised on another thread. BeginInvoke hands StepExited, with this
                // step's index, to the window thread.
                proc.Exited += delegate { BeginInvoke(new Action(delegate { StepExited(i); })); };
                proc.Start();
                // Closing stdin gives the script end of input, so a prompt reads nothing instead
                // of waiting forever.
                proc.StandardInput.Close();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }
            catch (Exception e)
            {
                Append("could not start powershell: " + e.Message);
                // A failed start ends the run as a failure at this step, with "failed" recorded.
                Finish(false, "could not start powershell.exe");
            }
        }

        private void StepExited(int i)
        {
            // Null when the step has already been handled.
            if (proc == null) return;
            // WaitForExit without a timeout also waits for the redirected streams to finish, so
            // every output line is queued before the Flush below.
            proc.WaitForExit();
            int code = proc.ExitCode;
            proc.Dispose();
            proc = null;
            Flush();
            StepDef s = Pipeline.Steps[i];
            Append("step " + s.Id + " ended with exit code " + code + " after " + Util.Elapsed(DateTime.Now - stepStart));
            // A cancelled step is not recorded as failed, and its "done" key stays cleared so it
            // runs again.
            if (cancelling) { Finish(false, null); return; }
            if (code != 0)
            {
                string first = FirstError();
                List<string> errs;
                // Up to 20 diagnostic lines. Exactly 20 is shown as "20+", since more may exist.
                lock (qLock) errs = ErrorLinesOf(stepLines, 20);
                // A single diagnostic is not listed, because it appears as the "first error" line
                // below.
                if (errs.Count > 1)
                {
                    Append("step " + s.Id + " errors (" + errs.Count + (errs.Count == 20 ? "+" : "") + "):");
                    foreach (string l in errs) Append("  " + l);
                }
                if (first != null) Append("step " + s.Id + " failed; its first error: " + first);
                // The libsre hint takes priority; the SDK hint is used only when there is none.
                string hint = LibsreHint(s.Id) ?? SdkHint(s.Id);
                if (hint != null) Append(hint);
                Finish(false, "Step " + (i + 1) + " of " + Pipeline.Steps.Length + " (" + s.Id + ": " + s.Title + ") failed"
                    + (first != null ? ": " + first : ".")
                    + (hint != null ? "\r\n\r\n" + hint : ""));
                return;
            }

            // Fingerprints are recomputed after the step ran, so the stored value matches what the
            // step left behind.
            fps = pipe.Fingerprints();
            state.V["root." + s.Id] = Path.GetFullPath(root).TrimEnd('\\');
            state.Set("done." + s.Id, fps[i]);
            // After a moved-only re-run, later steps may still be current, so the next stale one
            // is searched; otherwise the run continues with i + 1.
            int next = stepOnlyMoved ? FirstStale() : i + 1;
            if (next < Pipeline.Steps.Length) RunStep(next);
            else Finish(true, null);
        }

        /// <summary>A libsre.prx from an older firmware: says what to do, instead of that one C++ error line.</summary>
        private string LibsreHint(string stepId)
        {
            // Only the steps that build against libsre get this hint.
            if (stepId != "libsre" && stepId != "jobs" && stepId != "build") return null;
            try
            {
                string path = new GameFiles(root).LibsrePath;
                // No hint when the file is absent, its SHA-1 is known, or its modules match; any
                // exception also gives no hint.
                if (!File.Exists(path) || Ps3Files.KnownLibsre.ContainsKey(Util.Sha1File(path)) || Ps3Files.LibsreModulesMatch(path)) return null;
            }
            catch { return null; }
            return "Your " + Ps3Files.OldLibsreHelp + " Then press Build again.";
        }

        /// <summary>The build step's Windows SDK failures, said plainly.</summary>
        private string SdkHint(string stepId)
        {
            // Only the "build" step is scanned, for an outdated Direct3D 12 header first and then
            // for missing system libraries.
            if (stepId != "build") return null;
            List<string> copy;
            // Copied under qLock and scanned outside it.
            lock (qLock) copy = new List<string>(stepLines);
            if (copy.Any(delegate (string l) { return SdkD3d12Old.IsMatch(l); }))
                return "Your Windows SDK is too old for the game's renderer (its Direct3D 12 header lacks newer names). Install Windows SDK 10.0.22621 or newer (press Install next to \"Windows SDK\" in the tools list, or in Visual Studio Installer: Modify, Individual components, the newest \"Windows 11 SDK\"), then press Build again; only step 7 runs again.";
            if (!copy.Any(delegate (string l) { return SdkLibMissing.IsMatch(l); })) return null;
            return "The Windows SDK is missing or incomplete: the linker cannot find Windows' own libraries (kernel32.lib). Install the Windows 11 SDK (press Install next to \"Windows SDK\" in the tools list, or in Visual Studio Installer: Modify, Individual components, \"Windows 11 SDK\"), then press Build again; only step 7 runs again.";
        }

        private string FirstError()
        {
            List<string> copy;
            // Works on a copy, so the scan runs outside the lock.
            lock (qLock) copy = new List<string>(stepLines);
            return FirstErrorOf(copy);
        }

        /// <summary>Diagnostic lines only, order kept, capped.</summary>
        public static List<string> ErrorLinesOf(IEnumerable<string> lines, int max)
        {
            // Keeps the input order and stops at max. Lines longer than 400 characters are cut and
            // end in "...".
            var list = new List<string>();
            foreach (string l in lines)
            {
                string s = l.Trim();
                // Skips blank lines, quoted source lines such as "12 | code", and anything DiagErr
                // does not match.
                if (s.Length == 0 || SourceQuote.IsMatch(s) || !DiagErr.IsMatch(s)) continue;
                list.Add(s.Length > 400 ? s.Substring(0, 400) + "..." : s);
                if (list.Count >= max) break;
            }
            return list;
        }

        public static string FirstErrorOf(List<string> lines)
        {
            // Tier one: the first compiler-style diagnostic, cut to 300 characters.
            List<string> diags = ErrorLinesOf(lines, 1);
            if (diags.Count > 0) return diags[0].Length <= 300 ? diags[0] : (diags[0].Substring(0, 300) + "...");
            // Tier two: the first line ErrLine matches that NotErr does not exclude, skipping
            // quoted source and "Traceback" headers.
            foreach (string l in lines)
            {
                string s = l.Trim();
                if (s.Length == 0 || NotErr.IsMatch(s) || SourceQuote.IsMatch(s) || s.StartsWith("Traceback")) continue;
                if (ErrLine.IsMatch(s)) return s.Length > 300 ? s.Substring(0, 300) + "..." : s;
            }
            // Tier three: the last non-blank line. Null only when every line is blank.
            for (int i = lines.Count - 1; i >= 0; i--)
                if (lines[i].Trim().Length > 0) return lines[i].Trim();
            return null;
        }

        private void Finish(bool ok, string error)
        {
            // Cleared first, so the RefreshUi below enables the buttons again.
            building = false;
            Append(ok ? "build finished in " + Util.Elapsed(DateTime.Now - runStart)
                : (cancelling ? "cancelled after " + Util.Elapsed(DateTime.Now - runStart) : "FAILED: " + error));
            // Records the failed step's id for the "Retry" text. Math.Max turns the idle index -1
            // into step 0.
            if (!ok && !cancelling) state.Set("failed", Pipeline.Steps[Math.Max(0, stepIndex)].Id);
            // The final result line is flushed into the file before it is closed.
            if (logFile != null) { Flush(); logFile.Dispose(); logFile = null; }
            stepIndex = -1;
            RefreshUi();
            // On success RefreshUi has already set "Play", and the game starts at once.
            if (ok)
            {
                lblStep.Text = "Built. Starting the game...";
                LaunchGame();
            }
            else if (!cancelling)
            {
                lblStep.Text = error;
                string t;
                // The last 25 lines of tail go into the failure message.
                lock (qLock) t = string.Join("\r\n", tail.Skip(Math.Max(0, tail.Count - 25)).ToArray());
                MessageBox.Show(this, error + "\r\n\r\nThe last lines of the log:\r\n\r\n" + t
                    + "\r\n\r\nFull log: " + logPath + "\r\n\r\nFix the cause and press Retry: the steps that already finished are not run again. Asking for help? Press Report a problem and attach the .zip it saves.",
                    "Build failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else lblStep.Text = "Cancelled. Press \"Continue build\" to go on from the step that was interrupted.";
        }

        private void CancelRun()
        {
            // Only a running step can be cancelled. The kill makes the process exit, and
            // StepExited sees cancelling and calls Finish.
            if (!building || proc == null) return;
            if (MessageBox.Show(this, "Stop the build? Finished steps are kept; the current one starts over next time.", "Cancel",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            cancelling = true;
            Append("cancelling: ending the step's processes");
            // The whole process tree is killed, so compilers started by the script end too; a
            // failed kill is ignored.
            try { Util.KillTree(proc.Id); } catch { }
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Closing during a build asks first. Yes kills the step's tree and lets the close go
            // ahead without waiting for the exit.
            if (building)
            {
                if (MessageBox.Show(this, "A build is running. Stop it and close?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { e.Cancel = true; return; }
                cancelling = true;
                try { if (proc != null) Util.KillTree(proc.Id); } catch { }
            }
        }

        // ------------------------------------------------------------- output plumbing ---

        private void Enqueue(string line)
        {
            // Called from output threads and the window thread alike.
            lock (qLock)
            {
                queue.Add(line);
                tail.Add(line);
                // When tail passes 400 lines, its oldest 200 are dropped, so it holds between 201
                // and 400 lines.
                if (tail.Count > 400) tail.RemoveRange(0, 200);
            }
        }

        /// <summary>
        /// Goes through the same queue as child output, so it is callable from any thread. The line
        /// appears at the next Flush.
        /// </summary>
        private void Append(string line) { Enqueue(line); }

        private void Flush()
        {
            // The queue is swapped out under the lock, and the box and file are written outside
            // it, so output threads are not blocked by UI work.
            List<string> done;
            lock (qLock)
            {
                if (queue.Count == 0) return;
                done = new List<string>(queue);
                queue.Clear();
            }
            var sb = new StringBuilder();
            foreach (string line in done)
            {
                sb.Append(line).Append("\r\n");
                if (logFile != null) logFile.WriteLine(line);
                // "[143/609] Building CXX ..." sets the current step's bar
                if (stepIndex >= 0 && line.Length > 3 && line[0] == '[')
                {
                    int slash = line.IndexOf('/'), close = line.IndexOf(']');
                    int cur, tot;
                    // "[143/609]" gives cur 143 and tot 609, so stepFrac is about 0.235. Lines
                    // that start with "[" but do not parse are ignored, and Math.Min caps the
                    // fraction at 1.0.
                    if (slash > 1 && close > slash
                        && int.TryParse(line.Substring(1, slash - 1), out cur)
                        && int.TryParse(line.Substring(slash + 1, close - slash - 1), out tot)
                        && tot > 0)
                        stepFrac = Math.Min(1.0, cur / (double)tot);
                }
            }
            if (logFile != null) logFile.Flush();
            // keep the box from growing without bound during long builds
            if (txtLog.TextLength > 400000)
            {
                // Above 400,000 characters, only the last 200,000 are kept before the new text is
                // added.
                txtLog.Text = txtLog.Text.Substring(txtLog.TextLength - 200000);
            }
            txtLog.AppendText(sb.ToString());
        }

        private void OnTick()
        {
            // Flushes on every tick, building or not, so lines appended outside a build also
            // appear.
            Flush();
            if (building)
            {
                lblElapsed.Text = "elapsed " + Util.Elapsed(DateTime.Now - runStart)
                    + "   (this step " + Util.Elapsed(DateTime.Now - stepStart) + ")";
                if (stepIndex >= 0)
                {
                    // Weight of the finished steps plus the current step's weight times its
                    // fraction, clamped to 0..1000.
                    double frac = DoneWeight(stepIndex) + Pipeline.Steps[stepIndex].Weight * stepFrac;
                    bar.Value = Math.Max(0, Math.Min(1000, (int)(1000.0 * frac / TotalWeight())));
                }
            }
            else if (game != null)
            {
                lblElapsed.Text = "playing " + Util.Elapsed(DateTime.Now - gameStart);
                // The game's exit is found by polling HasExited on each tick rather than through
                // an Exited event.
                if (game.HasExited) GameExited();
            }
        }

        // ------------------------------------------------------------------ the game ---

        private void LaunchGame()
        {
            // Already playing: nothing to do.
            if (game != null) return;
            if (!File.Exists(ExePath)) { MessageBox.Show(this, "There is no build\\infamous2.exe yet.", Text); return; }
            // Only processes whose main module path is this folder's build\infamous2.exe count, so
            // a copy in another folder does not block the start.
            var running = Process.GetProcessesByName("infamous2").Where(delegate(Process p) { return SameExe(p); }).ToList();
            if (running.Count > 0) { MessageBox.Show(this, "The game is already running (process " + running[0].Id + ").", Text); return; }
            if (!EncryptedDataOk()) return;
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(root, @"tools\run.ps1") + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root
            };
            // keep run.ps1's logs quiet unless the user asked for more
            if (Environment.GetEnvironmentVariable("PS3_VERBOSE") == null) psi.EnvironmentVariables["PS3_VERBOSE"] = "0";
            // the session's issues file (logs\play-<date>-issues.txt)
            if (Environment.GetEnvironmentVariable("PLAY_ISSUES") == null)
                psi.EnvironmentVariables["PLAY_ISSUES"] = Path.Combine(root, @"logs\play-" + stamp + "-issues.txt");
            // run.ps1's log and the issues file go to logs\, which may not exist yet.
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            try
            {
                // game is the PowerShell process running run.ps1, so "playing" lasts until that
                // script exits.
                game = Process.Start(psi);
                gameStart = DateTime.Now;
                state.Set("last.play", stamp);
                Append("");
                Append("starting the game: tools\\run.ps1 (log: logs\\run-" + stamp + ".log or the next second's)");
                lblStep.Text = "Playing. The launcher waits here until the game closes.";
                // The launcher minimizes while playing; GameExited restores it.
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception e)
            {
                game = null;
                MessageBox.Show(this, "Could not start the game: " + e.Message, Text);
            }
            RefreshUi();
        }

        /// <summary>Refuses to start on encrypted disc data, and offers to move an install made from it aside.</summary>
        private bool EncryptedDataOk()
        {
            var gf = new GameFiles(root);
            // Encrypted disc data stops the start with help text; there is nothing to move aside
            // in that case.
            if (Ps3Files.DiscDataEncrypted(gf.DiscGame))
            {
                Append("game files: the disc data is encrypted -- not starting the game (see the message)");
                MessageBox.Show(this, Ps3Files.EncryptedDiscHelp, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string install = Ps3Files.InstallDir(gf.Game, gf.TitleId);
            if (!Ps3Files.InstallEncrypted(install)) return true;
            // A timestamped name keeps earlier moved-aside copies intact.
            string aside = install + ".encrypted-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            if (MessageBox.Show(this,
                "The game's installed data (game\\hdd0\\game\\" + Path.GetFileName(install) + ") was made from encrypted disc files, so the game can't read it and would show a black screen.\r\n\r\n"
                + "Move it aside to " + Path.GetFileName(aside) + " and start? The game rebuilds it from your disc files on this start (it takes a few minutes the first time). "
                + "You can delete the old folder afterwards.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
            try
            {
                Directory.Move(install, aside);
                Append("moved the encrypted install aside: " + aside);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Could not move " + install + ": " + e.Message, Text);
                return false;
            }
        }

        private bool SameExe(Process p)
        {
            // MainModule can throw for protected or other-bitness processes; those count as a
            // different executable.
            try { return string.Equals(p.MainModule.FileName, ExePath, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private void GameExited()
        {
            // -1 stays when the exit code cannot be read.
            int code = -1;
            try { code = game.ExitCode; } catch { }
            game.Dispose();
            game = null;
            var logs = new DirectoryInfo(Path.Combine(root, "logs"));
            // The newest run-*.log by write time is taken as this session's log.
            FileInfo last = logs.GetFiles("run-*.log").OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).FirstOrDefault();
            Append("the game closed (exit code " + code + ")" + (last != null ? "; its log: logs\\" + last.Name : ""));
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            RefreshUi();
            lblStep.Text = code == 0 ? "The game closed."
                : "The game ended with exit code " + code + ". Its log is in logs\\ (Open logs).";
            // Checks that log for the fatal no-AVX2 marker and shows the processor help when it is
            // found.
            if (last != null && LogSaysNoAvx2(last))
            {
                Append("the game stopped: " + Cpu.Name + " has no AVX2 (see logs\\" + last.Name + ")");
                lblStep.Text = "The game cannot run on this processor (no AVX2).";
                MessageBox.Show(this, Cpu.Help, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static bool LogSaysNoAvx2(FileInfo log)
        {
            try
            {
                // Logs of 8 MiB or more are not read; they count as not saying it.
                return log.Length < 8 * 1024 * 1024
                    && File.ReadAllText(log.FullName).Contains(Cpu.FatalMarker);
            }
            catch { return false; }
        }

        // --------------------------------------------------------------- small actions ---

        private static void OpenFolder(string dir, string select)
        {
            // The folder is created first, so Explorer opens it even before the first log. /select
            // opens the parent with the file highlighted.
            Directory.CreateDirectory(dir);
            Process.Start("explorer.exe", select != null ? "/select,\"" + select + "\"" : "\"" + dir + "\"");
        }

        // -------------------------------------------------------------------- reports ---

        /// <summary>Asks what to include, saves the report .zip in logs\ and, if chosen, opens a filled-in GitHub issue.</summary>
        private void SaveReport()
        {
            try
            {
                string logs = Path.Combine(root, "logs");
                Directory.CreateDirectory(logs);
                // Counts and sizes are gathered first, so ReportForm can show what each option
                // would add.
                List<FileInfo> shots = NewestMarkShots(logs);
                List<string> saves = SaveDirs(root);
                long saveBytes = 0;
                foreach (string d in saves) saveBytes += DirBytes(d);
                FileInfo saveState = NewestSaveState(root);
                using (var dlg = new ReportForm(shots.Count, saves.Count, saveBytes,
                    saveState != null ? saveState.Name : null, saveState != null ? saveState.Length : 0))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // The prefix depends on whether the title id is a beta edition.
                    string prefix = Ps3Files.IsBeta(files.TitleId) ? "eu-report-" : "report-";
                    string name = prefix + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    string report = SupportReport(root);
                    // The player's words go at the top, ahead of the generated report.
                    if (dlg.What.Length > 0) report = "== what happened (the player's words)\r\n" + dlg.What + "\r\n\r\n" + report;
                    // A plain .txt copy of the report is also saved next to the zip.
                    File.WriteAllText(Path.Combine(logs, name + ".txt"), report, new UTF8Encoding(false));
                    var extra = new List<KeyValuePair<string, string>>();
                    if (dlg.Shots)
                        foreach (FileInfo f in shots) extra.Add(new KeyValuePair<string, string>("screenshots/" + f.Name, f.FullName));
                    if (dlg.Saves)
                        foreach (string d in saves)
                            foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                                extra.Add(new KeyValuePair<string, string>(
                                    "savedata/" + Path.GetFileName(d) + "/" + f.Substring(d.Length).TrimStart('\\').Replace('\\', '/'), f));
                    string zipPath = Path.Combine(logs, name + ".zip");
                    List<string> names = WriteReportZip(root, zipPath, name + ".txt", report, extra);
                    string stateZip = null;
                    // The save state goes into its own uncompressed zip with its .png preview,
                    // kept out of the main zip.
                    if (dlg.State && saveState != null)
                    {
                        stateZip = Path.Combine(logs, name + "-savestate.zip");
                        var items = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(saveState.Name, saveState.FullName) };
                        string png = Path.ChangeExtension(saveState.FullName, ".png");
                        if (File.Exists(png)) items.Add(new KeyValuePair<string, string>(Path.GetFileName(png), png));
                        WriteFilesZip(stateZip, items, System.IO.Compression.CompressionLevel.NoCompression);
                    }
                    long zipBytes = new FileInfo(zipPath).Length;
                    Append("report saved: logs\\" + name + ".zip (" + names.Count + " file(s), " + zipBytes / 1024 + " KB)"
                        + (stateZip != null ? " and logs\\" + Path.GetFileName(stateZip) : ""));
                    OpenFolder(logs, zipPath);
                    if (dlg.OpenIssue) OpenUrl(IssueUrl(dlg.What, name, zipBytes, stateZip));
                    string msg = "Saved logs\\" + name + ".zip (" + zipBytes / 1024 + " KB): this report, your newest logs"
                        + (dlg.Shots && shots.Count > 0 ? ", your F8 screenshots" : "")
                        + (dlg.Saves && saves.Count > 0 ? ", your game saves" : "")
                        + ".\r\nYour user folder, user name and PC name are replaced in the logs.\r\n\r\n"
                        + (dlg.OpenIssue
                            ? "Drag the .zip into the GitHub issue that just opened (or into a comment on your existing issue)."
                            : "Drag the .zip into a new GitHub issue or a comment on your existing one.");
                    // Above 25 MiB, the message warns about GitHub's attachment size limit.
                    if (zipBytes > 25L * 1024 * 1024)
                        msg += "\r\n\r\nIt is over GitHub's 25 MB limit: leave out the screenshots or saves, or share it with a link.";
                    if (stateZip != null)
                        msg += "\r\n\r\nYour save state is in " + Path.GetFileName(stateZip) + " (" + (new FileInfo(stateZip).Length >> 20)
                            + " MB), too big for GitHub: upload it to Google Drive, OneDrive or similar and paste the link into the issue.";
                    MessageBox.Show(this, msg, "Report saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Could not save the report: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>The F8 screenshots of the newest play session.</summary>
        private static List<FileInfo> NewestMarkShots(string logs)
        {
            // The newest issues file marks the newest play session.
            var dir = new DirectoryInfo(logs);
            FileInfo issues = dir.Exists
                ? dir.GetFiles("play-*-issues.txt").OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).FirstOrDefault()
                : null;
            if (issues == null) return new List<FileInfo>();
            // "play-<stamp>-issues.txt" gives the session "play-<stamp>", whose screenshots are
            // "play-<stamp>-mark*.png".
            string session = issues.Name.Substring(0, issues.Name.Length - "-issues.txt".Length);
            return dir.GetFiles(session + "-mark*.png")
                .OrderBy(delegate(FileInfo f) { return f.Name; }, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The game's save folders.</summary>
        private static List<string> SaveDirs(string root)
        {
            // Save folders are under the emulated user 00000001's savedata.
            string dir = Path.Combine(root, @"gamedata\dev_hdd0\home\00000001\savedata");
            if (!Directory.Exists(dir)) return new List<string>();
            // IndexOf > 0 accepts names that contain "_INFAMOUS2" anywhere after the first
            // character.
            return Directory.GetDirectories(dir)
                .Where(delegate(string s) { return Path.GetFileName(s).IndexOf("_INFAMOUS2", StringComparison.OrdinalIgnoreCase) > 0; })
                .OrderBy(delegate(string s) { return s; }, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static long DirBytes(string d)
        {
            long n = 0;
            // Counts every file in every subfolder; used only to show a size in ReportForm.
            foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories)) n += new FileInfo(f).Length;
            return n;
        }

        /// <summary>The newest save state, leaving out the test folder.</summary>
        private static FileInfo NewestSaveState(string root)
        {
            var dir = new DirectoryInfo(Path.Combine(root, "savestates"));
            if (!dir.Exists) return null;
            // Searches all subfolders except those named "test", and picks the newest by write
            // time.
            return dir.GetFiles("*.p3ss", SearchOption.AllDirectories)
                .Where(delegate(FileInfo f) { return !string.Equals(f.Directory.Name, "test", StringComparison.OrdinalIgnoreCase); })
                .OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).FirstOrDefault();
        }

        /// <summary>A new-issue address with the title, the player's words and the PC's details filled in.</summary>
        private string IssueUrl(string what, string name, long zipBytes, string stateZip)
        {
            // The PC details come from the newest issues file, scrubbed, taking lines among its
            // first 16 that start with one of those keywords.
            string pc = "";
            try
            {
                var logs = new DirectoryInfo(Path.Combine(root, "logs"));
                FileInfo issues = logs.GetFiles("play-*-issues.txt").OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).FirstOrDefault();
                if (issues != null)
                {
                    string text = Scrub(ReadLogText(issues.FullName, 1024 * 1024));
                    foreach (string l in text.Split('\n').Take(16))
                        if (Regex.IsMatch(l, @"^(build|cpu|memory|gpu|os|display|settings)\s")) pc += l.TrimEnd('\r') + "\n";
                }
            }
            catch { }
            // The player's words are cut at 3000 characters. The title is their first line, cut at
            // 80, or "Problem report" when it is empty.
            string words = what.Length > 3000 ? what.Substring(0, 3000) + " ..." : what;
            string firstLine = words.Split('\n')[0].Trim();
            string title = firstLine.Length > 0 ? (firstLine.Length > 80 ? firstLine.Substring(0, 80) + "..." : firstLine) : "Problem report";
            string body = "**What happened**\n\n" + (words.Length > 0 ? words : "(describe what you saw and where in the game)")
                + "\n\n**Report**\n\nThe launcher saved `" + name + ".zip` (" + zipBytes / 1024 + " KB) in the logs folder: drag it into this box.\n"
                + (stateZip != null ? "\nMy save state is in `" + Path.GetFileName(stateZip) + "` (too big for GitHub). Link: (paste the Google Drive / OneDrive link here)\n" : "")
                + "\n**My PC** (launcher " + AppInfo.Version + ")\n\n```\n" + (pc.Length > 0 ? pc : "(no play session yet)\n") + "```\n";
            // Title and body are percent-escaped with Uri.EscapeDataString into the query string.
            return "https://github.example/infamous2-recomp/issues/new?title=" + Uri.EscapeDataString(title) + "&body=" + Uri.EscapeDataString(body);
        }

        /// <summary>Copies the given files into a new .zip.</summary>
        private static void WriteFilesZip(string zipPath, List<KeyValuePair<string, string>> items, System.IO.Compression.CompressionLevel level)
        {
            // Any old file is deleted first, so CreateNew succeeds. Sources are opened with read,
            // write and delete sharing, so files the game still holds can be read.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (var fs = new FileStream(zipPath, FileMode.CreateNew))
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, string> item in items)
                {
                    using (var src = new FileStream(item.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var dst = zip.CreateEntry(item.Key, level).Open())
                        src.CopyTo(dst);
                }
            }
        }

        /// <summary>
        /// The support report as one text. Paths are written as %USERPROFILE%, and
        /// the user name is scrubbed too: the report is meant to be pasted into an
        /// issue or an e-mail.
        /// </summary>
        public static string SupportReport(string root)
        {
            var sb = new StringBuilder();
            // a appends one line ending in CRLF.
            Action<string> a = delegate(string x) { sb.Append(x).Append("\r\n"); };
            a("inFamous 2 recomp -- support report (launcher v" + AppInfo.Version + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ")");
            a("Send this file with your issue / beta report. Your user folder, user name and computer name are replaced by");
            a("%USERPROFILE%, %USERNAME% and %COMPUTERNAME%; nothing else personal is in it (read it first if you like).");
            a("");
            a("folder: " + root + "  (" + root.Length + " characters)");
            string locIssue = FolderProblem(root);
            a("folder check: " + (locIssue == null ? "ok" : locIssue.Replace("\r\n", " ")));
            a("Windows: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? ", 64-bit" : "")
                + "; language " + CultureInfo.CurrentUICulture.Name);
            a("processor: " + Cpu.Name + "; AVX2 (the game needs it): " + Cpu.Avx2Text);
            a("");
            a("== your files (analysis\\inputs.json, written by step 2)");
            var g = new GameFiles(root);
            try
            {
                // Title and versions from the disc's PARAM.SFO; a missing key shows "?", and a
                // read error shows its message.
                var sfo = Ps3Files.ParseSfo(Path.Combine(g.DiscGame, "PARAM.SFO"));
                string v;
                a("disc PARAM.SFO: TITLE_ID " + (sfo.TryGetValue("TITLE_ID", out v) ? v : "?")
                    + ", VERSION " + (sfo.TryGetValue("VERSION", out v) ? v : "?") + ", APP_VER " + (sfo.TryGetValue("APP_VER", out v) ? v : "?"));
            }
            catch (Exception e) { a("disc PARAM.SFO: " + e.Message); }
            // null means core.psarc was not found; true and false mean decrypted and encrypted.
            bool? psar = Ps3Files.IsPsar(Path.Combine(g.DiscGame, @"USRDIR\cache\psarc\core.psarc"));
            string install = Ps3Files.InstallDir(g.Game, g.TitleId);
            a("disc data (core.psarc): " + (psar == null ? "not found" : (psar.Value ? "decrypted (PSAR)" : "ENCRYPTED -- extract a decrypted copy (issue #9)")));
            a("game install (" + Path.GetFileName(install) + "): " + (!Directory.Exists(install) ? "not made yet"
                : (Ps3Files.InstallEncrypted(install) ? "ENCRYPTED -- made from encrypted disc files" : "ok")));
            try
            {
                var updateSfo = Ps3Files.ParseSfo(Path.Combine(g.UpdateDir, "PARAM.SFO"));
                string appVer;
                a("update PARAM.SFO: APP_VER " + (updateSfo.TryGetValue("APP_VER", out appVer) ? appVer : "?"));
                List<string> missing = Ps3Files.MissingUpdateParts(g.UpdateDir);
                a("update data (USRDIR\\patch\\psarc): " + (missing.Count == 0 ? "patch1, patch3, patch4, english_text: ok"
                    : "MISSING " + string.Join(", ", missing.ToArray()) + " -- install every update 1.01-1.04 (issue #23)"));
            }
            catch { a("update PARAM.SFO: none in game\\hdd0\\game\\" + g.TitleId); }
            try
            {
                string eboot = g.TargetEboot;
                if (eboot != null)
                {
                    string sha = Util.Sha1File(eboot);
                    string kn;
                    // The path is shown relative to root, and Math.Min guards a path shorter than
                    // root.
                    a("EBOOT: " + eboot.Substring(Math.Min(eboot.Length, root.Length)).TrimStart('\\') + ", "
                        + new FileInfo(eboot).Length.ToString("N0", CultureInfo.InvariantCulture)
                        + " bytes, SHA-1 " + sha + (Ps3Files.KnownEboots.TryGetValue(sha, out kn) ? " (" + kn + ")" : " (not known by SHA-1)"));
                }
                else a("EBOOT: none found");
                if (File.Exists(g.LibsrePath))
                {
                    string sha = Util.Sha1File(g.LibsrePath);
                    a("libsre.prx: SHA-1 " + sha + (Ps3Files.KnownLibsre.ContainsKey(sha) ? " (the tested one)"
                        : Ps3Files.LibsreModulesMatch(g.LibsrePath) ? " (another firmware build; its SPURS modules match: fine)"
                        : " (OLDER FIRMWARE: its SPURS modules differ -- use 4.92 or newer)"));
                }
            }
            catch (Exception e) { a("files: " + e.Message); }
            string ins = Path.Combine(root, @"analysis\inputs.json");
            if (File.Exists(ins))
                foreach (string l in File.ReadAllLines(ins))
                    if (!l.Contains("\"LICENSE\"")) a("  " + l);
            a("");
            a("== what the build found in your EBOOT (analysis\\resolve_report.txt, written by step 4)");
            string rr = Path.Combine(root, @"analysis\resolve_report.txt");
            if (File.Exists(rr)) foreach (string l in File.ReadAllLines(rr)) a(l);
            else a("(not made yet: step 4, lift, writes it)");
            a("");
            a("== build state");
            if (g.Present)
            {
                var pp = new Pipeline(root, g);
                var st = new State(root);
                string[] fpl = pp.Fingerprints();
                for (int i = 0; i < Pipeline.Steps.Length; i++)
                {
                    string moved = pp.MovedFrom(i, st.Get("root." + Pipeline.Steps[i].Id));
                    // Unlike Report, a moved folder does not make a step "to run" here; it is only
                    // noted.
                    a("step " + Pipeline.Steps[i].Id + ": "
                        + (st.Get("done." + Pipeline.Steps[i].Id) == fpl[i] && pp.MarkerOk(i) ? "up to date" : "to run")
                        + (moved != null ? " (the folder moved since)" : ""));
                }
                if (st.Get("failed") != null) a("last build failed at: " + st.Get("failed"));
            }
            else a("game files not set up");
            a("infamous2.exe: " + (File.Exists(Path.Combine(root, @"build\infamous2.exe"))
                ? "built " + File.GetLastWriteTime(Path.Combine(root, @"build\infamous2.exe")).ToString("yyyy-MM-dd HH:mm")
                : "not built"));
            var logs = new DirectoryInfo(Path.Combine(root, "logs"));
            if (logs.Exists)
            {
                FileInfo lf = logs.GetFiles("launcher-*.log").OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).FirstOrDefault();
                if (lf != null)
                {
                    a("");
                    var errs = ErrorLinesOf(TailOf(lf.FullName, int.MaxValue), 40);
                    a("== error lines in the newest launcher log (logs\\" + lf.Name + ")" + (errs.Count == 0 ? ": none" : ""));
                    foreach (string l in errs) a(l);
                    a("");
                    a("== the newest launcher log (logs\\" + lf.Name + "), last 80 lines");
                    foreach (string l in TailOf(lf.FullName, 80)) a(l);
                }
                List<FileInfo> gameLogs = logs.GetFiles("run-*.log").Concat(logs.GetFiles("play-*.log"))
                    .OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).ToList();
                if (gameLogs.Count > 0)
                {
                    // gameLogs is newest first, so Last() is the oldest: the first session's log.
                    FileInfo gl = gameLogs.Last();
                    a("");
                    a("== the first game log (logs\\" + gl.Name + "): its first 60 and last 120 lines");
                    string[] tail = TailOf(gl.FullName, int.MaxValue);
                    foreach (string l in tail.Take(60)) a(l);
                    if (tail.Length > 180) a("[...]");
                    foreach (string l in tail.Skip(Math.Max(60, tail.Length - 120))) a(l);
                    if (gameLogs.Count > 1)
                    {
                        a("");
                        a("== the newest game log (logs\\" + gameLogs[0].Name + "), last 120 lines");
                        foreach (string l in TailOf(gameLogs[0].FullName, 120)) a(l);
                    }
                }
                else
                {
                    a("");
                    a("(no game log yet: the game has not been started)");
                }
            }
            // The whole report is scrubbed once at the end.
            return Scrub(sb.ToString());
        }

        /// <summary>
        /// Packs a support report: the report text plus the newest launcher, game and
        /// issues logs (scrubbed) and the extra files given. Returns the entry names
        /// written, so the caller can say what is inside.
        /// </summary>
        public static List<string> WriteReportZip(string root, string zipPath, string reportName, string report,
            List<KeyValuePair<string, string>> extra = null)
        {
            // names lists every entry written, including the ".unreadable.txt" notes, in write
            // order.
            var names = new List<string>();
            var logs = new DirectoryInfo(Path.Combine(root, "logs"));
            var sources = new List<FileInfo>();
            if (logs.Exists)
            {
                // Returns null for an empty set; nulls are skipped when the zip is written.
                Func<IEnumerable<FileInfo>, FileInfo> newest = delegate(IEnumerable<FileInfo> fs)
                {
                    return fs.OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).FirstOrDefault();
                };
                sources.Add(newest(logs.GetFiles("launcher-*.log")));
                sources.Add(newest(logs.GetFiles("run-*.log").Concat(logs.GetFiles("play-*.log"))));
                sources.Add(newest(logs.GetFiles("play-*-issues.txt")));
            }
            // ss_chains.txt in root is added when present.
            FileInfo chains = new FileInfo(Path.Combine(root, "ss_chains.txt"));
            if (chains.Exists) sources.Add(chains);
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (FileStream fs = new FileStream(zipPath, FileMode.CreateNew))
            {
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
            {
                Action<string, string> textEntry = delegate(string n, string text)
                {
                    // Text entries use Optimal compression; copied extra files use Fastest.
                    using (var w = new StreamWriter(zip.CreateEntry(n, System.IO.Compression.CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                        w.Write(text);
                    names.Add(n);
                };
                textEntry(reportName, report);
                foreach (FileInfo f in sources)
                {
                    if (f == null) continue;
                    // Each log is read as its last 16 MiB and scrubbed. A read error becomes a
                    // note entry, so the zip is still written.
                    try { textEntry(f.Name, Scrub(ReadLogText(f.FullName, 16 * 1024 * 1024))); }
                    catch (Exception e) { textEntry(f.Name + ".unreadable.txt", "could not read " + f.Name + ": " + e.Message); }
                }
                if (extra != null)
                    foreach (KeyValuePair<string, string> e in extra)
                    {
                        try
                        {
                            using (var src = new FileStream(e.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var dst = zip.CreateEntry(e.Key, System.IO.Compression.CompressionLevel.Fastest).Open())
                                src.CopyTo(dst);
                            names.Add(e.Key);
                        }
                        catch (Exception ex) { textEntry(e.Key + ".unreadable.txt", "could not read " + e.Key + ": " + ex.Message); }
                    }
            }
            }
            return names;
        }

        /// <summary>A log may grow past the limit in a long session: send its tail (the end is what a
        /// player can describe), marked, instead of none or all.</summary>
        private static string ReadLogText(string path, int maxBytes)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Reads from the last maxBytes; a smaller file is read whole.
                long start = Math.Max(0, fs.Length - maxBytes);
                bool unicode16 = false;   // UTF-16 logs, with or without a byte order mark
                if (fs.Length >= 4)
                {
                    byte[] head = new byte[4]; fs.Read(head, 0, 4);
                    // UTF-16 little-endian is detected by an FF FE mark, or by zero bytes at
                    // offsets 1 and 3, as in ASCII text stored in UTF-16.
                    unicode16 = (head[0] == 0xFF && head[1] == 0xFE) || (head[1] == 0 && head[3] == 0);
                }
                // For UTF-16, an odd start moves up one byte, so no character is split.
                if (unicode16 && (start & 1) != 0) start++;
                if (start == 0)
                {
                    // When the whole file is read, a UTF-16 byte order mark is skipped.
                    if (unicode16 && fs.Length >= 2)
                    {
                        fs.Position = 0; byte[] bom = new byte[2]; fs.Read(bom, 0, 2);
                        start = bom[0] == 0xFF && bom[1] == 0xFE ? 2 : 0;
                    }
                }
                fs.Position = start;
                byte[] data = new byte[fs.Length - start];
                int n = 0, got;
                while (n < data.Length && (got = fs.Read(data, n, data.Length - n)) > 0) n += got;
                // n & ~1 drops a trailing odd byte before decoding UTF-16.
                string text = unicode16 ? Encoding.Unicode.GetString(data, 0, n & ~1) : Encoding.UTF8.GetString(data, 0, n);
                // Marks the cut. A 20 MiB log with a 16 MiB limit starts at 4194304 and says so. A
                // start of 2 is only the byte order mark and gets no marker.
                if (start > 2)
                    return "[... the first " + start + " bytes left out ...]\r\n" + text;
                return text;
            }
        }

        /// <summary>User name, full paths of the user folder and the host name, replaced.</summary>
        public static string Scrub(string t)
        {
            if (t == null) return "";
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile))
            {
                // The profile path is replaced in four spellings: with backslashes, with forward
                // slashes, the "/c/..." form, and with doubled backslashes as in escaped strings.
                // This runs before the user-name pass, so whole paths become %USERPROFILE%.
                t = Regex.Replace(t, Regex.Escape(userProfile), "%USERPROFILE%", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, Regex.Escape(userProfile.Replace('\\', '/')), "%USERPROFILE%", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, Regex.Escape(userProfile.Replace('\\', '/').Replace("C:", "/c")), "%USERPROFILE%", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, Regex.Escape(userProfile.Replace(@"\", @"\\")), "%USERPROFILE%", RegexOptions.IgnoreCase);
            }
            string userName = Environment.UserName;
            // Names shorter than 3 characters are left alone, to avoid replacing common fragments.
            if (!string.IsNullOrEmpty(userName) && userName.Length >= 3)
            {
                // First inside "Users\<name>\" paths, then as a standalone word not joined to
                // letters, digits or underscores.
                t = Regex.Replace(t, @"(?<=[\\/]Users[\\/]+)" + Regex.Escape(userName) + @"(?=[\\/])", "%USERNAME%", RegexOptions.IgnoreCase);
                t = Regex.Replace(t, @"(?<![A-Za-z0-9_])" + Regex.Escape(userName) + @"(?![A-Za-z0-9_])", "%USERNAME%", RegexOptions.IgnoreCase);
            }
            string machine = Environment.MachineName;
            if (!string.IsNullOrEmpty(machine) && machine.Length >= 3)
                t = Regex.Replace(t, @"\b" + Regex.Escape(machine) + @"\b", "%COMPUTERNAME%", RegexOptions.IgnoreCase);
            return t;
        }

        /// <summary>The last <paramref name="n"/> lines of a text file (no size limit on the file).</summary>
        private static string[] TailOf(string path, int n)
        {
            // The whole file is read and decoded as UTF-16 (with or without a mark) or UTF-8. n =
            // int.MaxValue returns every line.
            byte[] raw = File.ReadAllBytes(path);
            string t;
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) t = Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
            else if (raw.Length >= 4 && raw[1] == 0 && raw[3] == 0) t = Encoding.Unicode.GetString(raw);   // UTF-16 without BOM
            else t = Encoding.UTF8.GetString(raw);
            string[] lines = t.Replace("\r\n", "\n").Split('\n');
            // Returns the last n lines; with CRLF endings turned into LF, a file ending in a
            // newline yields an empty last entry.
            return lines.Skip(Math.Max(0, lines.Length - n)).ToArray();
        }

        /// <summary>A plain-text check of the folder, the given files, the build tools and the build state.</summary>
        public static string Report(string root, Options o)
        {
            // Builds the same checks without a window: folder, optional given files, tools,
            // winget, edition and step states.
            var sb = new StringBuilder();
            sb.AppendLine("root: " + root);
            string locIssue = FolderProblem(root);
            sb.AppendLine("folder check: " + (locIssue == null ? "ok" : locIssue.Replace("\r\n", " ")));
            // Given files are checked only when the options name a disc, update or EBOOT.
            if (o.Disc != null || o.Update != null || o.Eboot != null)
            {
                string discGame, ebootPath, libsrePath;
                foreach (GameFiles.Finding f in GameFiles.Check(o.Disc, o.Update, o.Eboot, o.Libsre, out discGame, out ebootPath, out libsrePath))
                    sb.AppendLine("files " + (f.Level == 0 ? "[ok] " : f.Level == 1 ? "[!]  " : "[x]  ") + f.Text);
            }
            foreach (Prereq p in Prereqs.Detect(o))
                sb.AppendLine("prereq " + p.Id + ": " + (p.Ok ? "ok " + p.Found : "MISSING" + (p.Note != null ? " (" + p.Note + ")" : ""))
                    + "  [winget: " + Prereqs.WingetCommand(p) + "]");
            sb.AppendLine("winget: " + (Prereqs.WingetExe() ?? "not found"));
            var g = new GameFiles(root);
            sb.AppendLine("game files present: " + g.Present + "  target EBOOT: " + (g.TargetEboot ?? "none"));
            if (g.Present)
            {
                // BCUS98125 gets no suffix, other beta title ids get "beta", and the rest "not
                // supported".
                sb.AppendLine("edition: " + Ps3Files.EditionOf(g.TitleId) + (g.TitleId == "BCUS98125" ? "" : Ps3Files.IsBeta(g.TitleId) ? " -- beta" : " -- not supported"));
                var pipe = new Pipeline(root, g);
                var state = new State(root);
                string[] fp = pipe.Fingerprints();
                for (int i = 0; i < Pipeline.Steps.Length; i++)
                {
                    string moved = pipe.MovedFrom(i, state.Get("root." + Pipeline.Steps[i].Id));
                    // Here a moved folder counts as "to run", and the folder named by MovedFrom is
                    // shown.
                    sb.AppendLine("step " + Pipeline.Steps[i].Id + ": "
                        + (state.Get("done." + Pipeline.Steps[i].Id) == fp[i] && pipe.MarkerOk(i) && moved == null ? "up to date" : "to run")
                        + (moved != null ? " (its output names another folder: " + moved + ")" : ""));
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------- error patterns ---

        private static readonly Regex ErrLine = new Regex(
            @"(^\[x\]|\berror\b|\bERROR\b|FAILED|FATAL|\w+Error:|Traceback|Exception|^fatal|: No such file|not found -- )",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Lines this matches are not picked as errors: [ok]/[i]/[!] tags, warnings, "-- " notes,
        /// ninja lines ending in a .c, .cpp or .obj file, zero-error summaries, and words like
        /// error_, _error, Werror or -Wno-error.
        /// </summary>
        private static readonly Regex NotErr = new Regex(
            @"^\s*(\[ok\]|\[i\]|\[!\]|warning\b|-- |\[\d+/\d+\] .*\.(c|cpp|obj)$)|errors?: 0\b|0 errors|error_|_error|Werror|-Wno-error",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// The linker failing to open a core Windows import library points to a missing or
        /// incomplete SDK, and SdkHint says so.
        /// </summary>
        private static readonly Regex SdkLibMissing = new Regex(
            @"(could not open|cannot open( input)? file) '?(kernel32|user32|gdi32|uuid)\.lib",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Undeclared D3D12 names or that argument-count error point to an old Direct3D 12 header.
        /// </summary>
        private static readonly Regex SdkD3d12Old = new Regex(
            @"undeclared identifier '(D3D12_|ID3D12)|too many arguments to function call, expected 1, have 2");
        /// <summary>
        /// Compiler-style diagnostics: "file(line,col): error", "file:line:col: error:", coded
        /// errors such as LNK, C, MSB, RC or CS followed by digits, LINK, clang and lld-link fatal
        /// lines, and ninja "FAILED:" lines other than "FAILED: Step".
        /// </summary>
        private static readonly Regex DiagErr = new Regex(
            @"(\(\d+(,\d+)?\)\s*:\s*(fatal )?error\b|:\d+(:\d+)?: (fatal )?error:|\b(fatal )?error (LNK|C|MSB|RC|CS)\d+|^LINK : fatal|^clang(-cl)?: error|^lld-link: error|^FAILED: (?!Step))",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Source excerpts compilers print under a diagnostic, such as "12 | code" or "   |", so
        /// they are never taken for the error itself.
        /// </summary>
        private static readonly Regex SourceQuote = new Regex(@"^(\d+\s*)?\|");
    }
}
