/*
 * xUnit tests that drive GameBootstrap against a local HttpListener and temporary folders. Each
 * test instance gets a fresh Root and a zip package that holds a WAR.exe starting with MZ and a
 * small data.myp. Serve publishes the package, points GameBootstrap.ClientUrl at it and records
 * each Range header it receives. ClientUrl and HouseShares are static, so field initialisers
 * capture them and Dispose restores them, closes the listener and deletes Root. The tests cover a
 * full internet install, closing the installer mid-download, resuming or restarting a partial
 * download, falling back between house shares, and recognising game folders and server mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Launcher.Tests
{
    public class GameBootstrapTests : IDisposable
    {
        readonly string Root = TestMyp.TempDir();
        readonly string clientUrl = GameBootstrap.ClientUrl, houseShares = GameBootstrap.HouseShares;
        /// <summary>
        /// Starts with the MZ bytes that IsValidWarExe checks for.
        /// </summary>
        static readonly byte[] WarExe = Encoding.ASCII.GetBytes("MZ game client " + new string('x', 3000));
        readonly byte[] package = Package();
        readonly List<string> ranges = new List<string>();
        HttpListener server;
        bool honorRange = true;
        ManualResetEvent hold;

        /// <summary>
        /// Both entries sit at the top level of the archive, so DownloadClient unpacks WAR.exe
        /// straight into the install root, where FindValidGameRoot finds it without descending.
        /// </summary>
        static byte[] Package()
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                using (Stream s = zip.CreateEntry("WAR.exe").Open()) s.Write(WarExe, 0, WarExe.Length);
                using (var w = new StreamWriter(zip.CreateEntry("data.myp").Open())) w.Write("archive");
            }
            return ms.ToArray();
        }

        public void Dispose()
        {
            GameBootstrap.ClientUrl = clientUrl;
            GameBootstrap.HouseShares = houseShares;
            if (server != null) server.Close();
            Directory.Delete(Root, true);
        }

        // Serves the package as Setup.exe on 127.0.0.1, answering a Range request with 206 when
        // honorRange is set, and only once hold is set when there is one.
        void Serve()
        {
            // Binding to port 0 lets the system pick a free port, which is released at once and
            // then given to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            GameBootstrap.ClientUrl = "http://127.0.0.1:" + port + "/Setup.exe";
            new Thread(() =>
            {
                // Dispose closes the listener, which makes GetContext throw; the catch swallows
                // that so the background thread simply ends.
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = server.GetContext();
                        string range = c.Request.Headers["Range"];
                        // The header is recorded before hold is waited on, so a test can see that
                        // the request arrived while the reply is still held back.
                        lock (ranges) ranges.Add(range);
                        if (hold != null) hold.WaitOne();
                        // "bytes=100-" gives 100 once the 6-character "bytes=" prefix and the
                        // trailing dash are removed; with honorRange off, or with no Range header,
                        // from is 0 and the whole package goes out with status 200.
                        int from = range != null && honorRange ? int.Parse(range.Substring(6).TrimEnd('-')) : 0;
                        if (from > 0)
                        {
                            c.Response.StatusCode = 206;
                            c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (package.Length - 1) + "/" + package.Length);
                        }
                        // The length is what this reply sends, for example package.Length - 100 on
                        // a resume, and Download adds the kept bytes back to get the full total.
                        c.Response.ContentLength64 = package.Length - from;
                        c.Response.OutputStream.Write(package, from, package.Length - from);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void Internet_install_unpacks_the_game_and_installs_the_launcher()
        {
            Serve();
            var totals = new List<long>();
            string launcherDir = Path.Combine(Root, "Launcher");
            // Only totals are kept. The final assert can only be met by the download step, where
            // nothing is resumed, so the total is 0 plus ContentLength; the unpack step reports
            // entry counts as its totals.
            GameBootstrap.DownloadClient(Root, false, (m, got, total) => totals.Add(total));
            // Copies the test run's own output folder, which is why Launcher.exe and its config
            // are expected in launcherDir.
            GameBootstrap.CopyLauncherFiles(launcherDir);
            GameBootstrap.ApplyServerMode(launcherDir, false);

            Assert.Equal(WarExe, File.ReadAllBytes(Path.Combine(Root, "WAR.exe")));
            Assert.Equal(Root, GameBootstrap.FindValidGameRoot(Root));
            // A complete install leaves neither the downloaded Setup.exe nor its .part file
            // behind.
            Assert.False(File.Exists(Path.Combine(Root, "Setup.exe")));
            Assert.False(File.Exists(Path.Combine(Root, "Setup.exe.part")));
            Assert.True(File.Exists(Path.Combine(launcherDir, "Launcher.exe")));
            Assert.True(File.Exists(Path.Combine(launcherDir, "Launcher.exe.config")));
            Assert.Equal("internet", File.ReadAllText(Path.Combine(launcherDir, "server-mode.txt")));
            Assert.Contains((long)package.Length, totals);
        }

        [Fact]
        public void Closing_the_installer_mid_download_lets_the_install_end_quietly()
        {
            // An unset hold keeps the server from answering, so the download is still waiting when
            // the form is closed.
            hold = new ManualResetEvent(false);
            Serve();
            var form = new BootstrapForm();
            form.Show();
            // Single() requires the form to have exactly one TextBox, the install folder; the
            // form's AcceptButton starts the install.
            form.Controls.OfType<TextBox>().Single().Text = Root;
            ((Button)form.AcceptButton).PerformClick();
            while (ranges.Count == 0) Thread.Sleep(10);
            form.Close();
            hold.Set();

            // Without a window to report to, the worker must finish without throwing, which
            // would end the process.
            string mode = Path.Combine(Root, "Launcher", "server-mode.txt");
            // Polls up to 1000 times 10 ms for server-mode.txt, which shows that the install went
            // on after the window closed; the extra half second gives the worker time to finish.
            for (int i = 0; i < 1000 && !File.Exists(mode); i++) Thread.Sleep(10);
            Thread.Sleep(500);
            Assert.True(form.IsDisposed);
            Assert.True(File.Exists(mode));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_partial_download_resumes_or_starts_over(bool serverResumes)
        {
            Serve();
            honorRange = serverResumes;
            // A .part file holding the first 100 bytes of the package makes Download send a range
            // request from 100.
            using (var part = File.Create(Path.Combine(Root, "Setup.exe.part"))) part.Write(package, 0, 100);

            GameBootstrap.DownloadClient(Root, false, (m, got, total) => { });
            // Either way exactly one request, for bytes=100-, is made; when the server answers
            // 200, the part file is rewritten from the start, so the unpacked WAR.exe still
            // matches.
            Assert.Equal(new[] { "bytes=100-" }, ranges);
            Assert.Equal(WarExe, File.ReadAllBytes(Path.Combine(Root, "WAR.exe")));
        }

        [Fact]
        public void House_lan_copies_from_the_first_share_that_has_setup()
        {
            string missing = Path.Combine(Root, "no-share"), share = Path.Combine(Root, "share"), game = Path.Combine(Root, "game");
            Directory.CreateDirectory(share);
            File.WriteAllBytes(Path.Combine(share, "Setup.exe"), package);
            // The first share does not exist, so the copy falls through to the second.
            GameBootstrap.HouseShares = missing + ";" + share;
            GameBootstrap.DownloadClient(game, true, (m, got, total) => { });
            Assert.Equal(WarExe, File.ReadAllBytes(Path.Combine(game, "WAR.exe")));

            GameBootstrap.HouseShares = missing;
            // With only the missing share there is nothing to copy, and the IOException names the
            // share that was tried.
            IOException ex = Assert.Throws<IOException>(() => GameBootstrap.DownloadClient(game, true, (m, got, total) => { }));
            Assert.Contains(missing, ex.Message);
        }

        [Fact]
        public void Game_folders_and_server_mode_are_recognised()
        {
            string sub = Path.Combine(Root, "Game");
            Directory.CreateDirectory(sub);
            // A WAR.exe without the MZ bytes in Root makes FindValidGameRoot pass over Root and
            // return the subfolder that holds a real one.
            File.WriteAllText(Path.Combine(Root, "WAR.exe"), "not an executable");
            Assert.False(GameBootstrap.IsValidWarExe(Path.Combine(Root, "WAR.exe")));
            File.WriteAllBytes(Path.Combine(sub, "WAR.exe"), WarExe);
            Assert.Equal(sub, GameBootstrap.FindValidGameRoot(Root));

            // IsLanBuild reads from the test host's base directory, so server-mode.txt is written
            // there and deleted in finally, whatever the assert does.
            string own = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                GameBootstrap.ApplyServerMode(own, true);
                Assert.True(GameBootstrap.IsLanBuild());
            }
            finally { File.Delete(Path.Combine(own, "server-mode.txt")); }
        }
    }
}
