/*
 * Entry point of the launcher. It takes the game folder to be the parent of its own folder; when
 * that parent holds no valid WAR.exe, it shows BootstrapForm to install the game and quits unless
 * the dialog returns OK. Play then creates the Launcher folder and launcher.log, runs the
 * ability-data, mask-dye and world-zone patches against the game root, and starts WAR.exe with the
 * game folder as working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Launcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string root = GameInstall.GameRootFromLauncher();
            if (root == null)
            {
                using (var form = new BootstrapForm())
                {
                    if (form.ShowDialog() != DialogResult.OK)
                        return;
                    // InstallRoot is read while the form still exists, before the using block
                    // disposes it.
                    root = form.InstallRoot;
                }
            }
            Play(root);
        }

        // Patches the archives, then starts the game client. Every log line goes to launcher.log.
        static void Play(string root)
        {
            string launcherDir = Path.Combine(root, "Launcher");
            Directory.CreateDirectory(launcherDir);
            string logPath = Path.Combine(launcherDir, "launcher.log");
            // Each call opens the log, appends and closes it again, so nothing is left to flush
            // when Main returns right after starting the game.
            Action<string> log = line => File.AppendAllText(logPath, line + Environment.NewLine);
            // Set before any PatchAbilityData call, so its messages go to the same launcher.log.
            PatchAbilityData.LogSink = log;

            string message;
            // Runs before the archives are collected, so the loop below patches any data.myp
            // restored from its backup.
            PatchAbilityData.TryRestoreDataMypIfNameTableMissing(root, out message);
            foreach (string myp in PatchAbilityData.CollectDataMypPaths(root))
            {
                PatchAbilityData.PatchMypFile(myp);
                // LastResult holds the outcome of the latest PatchMypFile call, so it is checked
                // inside the loop, once per archive, and any user message is shown before the next
                // file is patched.
                if (PatchAbilityData.LastResult != null && !string.IsNullOrEmpty(PatchAbilityData.LastResult.UserMessage))
                    MessageBox.Show(PatchAbilityData.LastResult.UserMessage, "Launcher");
            }
            PatchMaskDye.Run(root, Path.Combine(launcherDir, "payloads", PatchMaskDye.PayloadFolderName), launcherDir, log, log, null);
            // Each world-zone result carries its own lines, which are copied into launcher.log as
            // the results are enumerated.
            foreach (WorldZonePatch.Result r in WorldZonePatch.RunAll(root, launcherDir))
                foreach (string line in r.Log)
                    log(line);

            // A failure to start the client is logged, not shown; Main returns either way, which
            // ends the launcher.
            try { Process.Start(new ProcessStartInfo(Path.Combine(root, "WAR.exe")) { WorkingDirectory = root, UseShellExecute = false }); }
            catch (Exception ex) { log("could not start WAR.exe: " + ex.Message); }
        }
    }
}
