/*
 * A modal dialog collects an install folder and a source (house LAN share or internet download),
 * then runs the install on a background thread. OnInstall locks the inputs, reads the source
 * choice on the UI thread, and starts a worker. The worker either reuses a folder that already
 * holds the game or downloads the client, then copies the launcher files and applies the server
 * mode. It reaches controls only through Report and Post, which queue updates onto the UI thread.
 * On success the dialog sets InstallRoot and closes with OK; on failure it re-enables the inputs
 * and shows the error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Launcher
{
    public class BootstrapForm : Form
    {
        private readonly TextBox _path;
        private readonly RadioButton _lan;
        private readonly RadioButton _inet;
        private readonly Label _status;
        private readonly ProgressBar _bar;
        private readonly Button _go;
        private readonly Button _browse;
        /// <summary>
        /// Set when an install starts and cleared only inside a Post callback once the worker
        /// finishes; while it is true, further Install clicks are ignored and Cancel does nothing.
        /// </summary>
        private volatile bool _busy;

        /// <summary>
        /// Assigned only on success, and it can differ from the typed path when FindValidGameRoot
        /// reports another folder; it stays null after Cancel.
        /// </summary>
        public string InstallRoot { get; private set; }

        public BootstrapForm()
        {
            Text = "Warhammer Online — Installer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 280);
            BackColor = Color.FromArgb(18, 16, 12);
            ForeColor = Color.FromArgb(230, 210, 160);
            Font = new Font("Segoe UI", 9.5f);

            var hero = new Label
            {
                Text = "Choose a folder. The installer downloads the ~9.3 GB game (House LAN copies it from the house share), then installs the game launcher.\nLater updates use the small patcher (port 8085).",
                Location = new Point(16, 12),
                Size = new Size(528, 48)
            };
            Controls.Add(hero);

            _path = new TextBox { Location = new Point(16, 68), Size = new Size(420, 24), Text = @"C:\Games\Warhammer Online" };
            Controls.Add(_path);
            _browse = new Button { Text = "Browse…", Location = new Point(444, 66), Size = new Size(100, 26) };
            _browse.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog())
                {
                    d.Description = "Install Warhammer Online here";
                    // Opens the browser at the typed folder when it exists, otherwise at a fixed
                    // default.
                    d.SelectedPath = Directory.Exists(_path.Text) ? _path.Text : @"C:\Games";
                    if (d.ShowDialog(this) == DialogResult.OK)
                        _path.Text = d.SelectedPath;
                }
            };
            Controls.Add(_browse);

            // The build type only picks which of the two radios starts checked; the user can still
            // switch.
            bool lanBuild = GameBootstrap.IsLanBuild();
            _lan = new RadioButton
            {
                Text = "House LAN — copy Setup.exe from the house share (IP, then \\\\houseserver.example if needed)",
                Location = new Point(16, 104),
                Size = new Size(528, 22),
                Checked = lanBuild
            };
            _inet = new RadioButton
            {
                Text = "Internet — download from Cloudflare HTTPS (resumes if interrupted). Patches use 8085.",
                Location = new Point(16, 128),
                Size = new Size(528, 22),
                Checked = !lanBuild
            };
            Controls.Add(_lan);
            Controls.Add(_inet);

            _bar = new ProgressBar
            {
                Location = new Point(16, 164),
                Size = new Size(528, 18),
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(_bar);

            _status = new Label { Text = "Ready", Location = new Point(16, 188), Size = new Size(528, 36) };
            Controls.Add(_status);

            _go = new Button { Text = "Install", Location = new Point(360, 232), Size = new Size(100, 32) };
            _go.Click += OnInstall;
            Button cancel = new Button { Text = "Cancel", Location = new Point(444, 232), Size = new Size(100, 32) };
            // Esc also lands here through CancelButton, so it too is ignored during an install.
            cancel.Click += (s, e) => { if (!_busy) { DialogResult = DialogResult.Cancel; Close(); } };
            Controls.Add(_go);
            Controls.Add(cancel);

            AcceptButton = _go;
            CancelButton = cancel;
        }

        private void OnInstall(object sender, EventArgs e)
        {
            if (_busy)
                return;
            // Trimming makes a whitespace-only path count as empty.
            string root = (_path.Text ?? "").Trim();
            if (string.IsNullOrEmpty(root))
            {
                MessageBox.Show(this, "Pick an install folder.");
                return;
            }

            _busy = true;
            _go.Enabled = false;
            _browse.Enabled = false;
            _lan.Enabled = false;
            _inet.Enabled = false;

            // The radio choice is read on the UI thread before the worker starts. The worker only
            // touches controls through Post.
            bool lan = _lan.Checked;
            _status.Text = lan ? "Starting House LAN install…" : "Starting Internet install…";
            // The bar stays in marquee mode until a Report call arrives with a positive total.
            _bar.Style = ProgressBarStyle.Marquee;
            _bar.MarqueeAnimationSpeed = 30;

            new Thread(() =>
            {
                try
                {
                    // A non-null result means a usable game already exists; root is replaced so
                    // the launcher lands beside that game rather than in the typed folder.
                    string existing = GameBootstrap.FindValidGameRoot(root);
                    if (existing != null)
                    {
                        root = existing;
                        Report("WAR.exe already present — installing launcher only.", 40, 100);
                    }
                    else
                    {
                        // A total of 0 makes Report show only the message with a marquee bar,
                        // until the download reports real byte counts.
                        Report(lan
                                ? "Copying game from house share…"
                                : "Internet: downloading from Cloudflare HTTPS…",
                            0, 0);
                        // Report is passed as the progress callback, so download progress flows
                        // through the same UI marshalling.
                        GameBootstrap.DownloadClient(root, lan, Report);
                    }

                    Report("Copying launcher into the game folder…", 80, 100);
                    // Passing true skips the post-download check for WAR.exe, because
                    // FindValidGameRoot already vouched for this folder.
                    CopyLauncherInto(root, existing != null);
                    GameBootstrap.ApplyServerMode(Path.Combine(root, "Launcher"), lan);
                    Report("Install complete.", 100, 100);
                    Post(() =>
                    {
                        InstallRoot = root;
                        _busy = false;
                        DialogResult = DialogResult.OK;
                        Close();
                    });
                }
                catch (Exception ex)
                {
                    // The message text is built on the worker, so the posted callback only touches
                    // controls.
                    string msg = TlsConfig.FriendlyError(ex);
                    Post(() =>
                    {
                        _busy = false;
                        _go.Enabled = true;
                        _browse.Enabled = true;
                        _lan.Enabled = true;
                        _inet.Enabled = true;
                        _bar.Style = ProgressBarStyle.Continuous;
                        _bar.MarqueeAnimationSpeed = 0;
                        _bar.Value = 0;
                        _status.Text = "Install failed: " + msg;
                        MessageBox.Show(this, msg, "Warhammer Online Installer — install failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Launcher files go into root\Launcher first; after a fresh download the game is then
        /// confirmed by a valid WAR.exe at the root or a positive ScoreExistingClient score. If
        /// neither holds, it throws, which the worker's catch turns into the failure message.
        /// </summary>
        private void CopyLauncherInto(string root, bool skippedDownload)
        {
            GameBootstrap.CopyLauncherFiles(Path.Combine(root, "Launcher"));
            if (skippedDownload)
                return;
            if (GameBootstrap.IsValidWarExe(Path.Combine(root, "WAR.exe")))
                return;
            if (GameBootstrap.ScoreExistingClient(root) > 0)
                return;
            throw new InvalidOperationException("Game downloaded but WAR.exe was not found. Check the folder.");
        }

        private void Report(string msg, long got, long total)
        {
            // Returning here avoids queuing work on a form that is already gone.
            if (IsDisposed)
                return;
            Post(() =>
            {
                // A positive total switches the bar to a percentage; otherwise the bar falls back
                // to marquee mode.
                if (total > 0)
                {
                    if (_bar.Style != ProgressBarStyle.Continuous)
                    {
                        _bar.Style = ProgressBarStyle.Continuous;
                        _bar.MarqueeAnimationSpeed = 0;
                    }
                    // Example: got 4,650,000,000 of total 9,300,000,000 gives 50. Math.Min caps
                    // the value at 100 if got ever exceeds total, keeping it inside the bar's
                    // Maximum.
                    int pct = (int)Math.Min(100, got * 100 / total);
                    _bar.Value = pct;
                    _status.Text = $"{msg}  {pct}%  ({FormatBytes(got)} / {FormatBytes(total)})";
                }
                else
                {
                    if (_bar.Style != ProgressBarStyle.Marquee)
                    {
                        _bar.Style = ProgressBarStyle.Marquee;
                        _bar.MarqueeAnimationSpeed = 30;
                    }
                    _status.Text = msg;
                }
            });
        }

        /// <summary>
        /// Marshals a worker's update to the UI thread. Once the window is closed, the update is
        /// dropped instead of throwing on the worker.
        /// </summary>
        private void Post(Action update)
        {
            // BeginInvoke queues the update without waiting, so the worker never blocks on the UI
            // thread.
            try { BeginInvoke(update); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Uses binary units with the current culture's decimal separator. For example, 1536 gives
        /// "1.5 KB" and 9,300,000,000 gives "8.66 GB".
        /// </summary>
        private static string FormatBytes(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1024 * 1024) return (n / 1024.0).ToString("0.0") + " KB";
            if (n < 1024L * 1024 * 1024) return (n / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }
    }
}
