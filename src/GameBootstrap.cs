/*
 * Finds or installs the game client on disk. FindValidGameRoot checks a folder and its direct
 * subfolders for a WAR.exe that starts with the MZ bytes. When none is found, DownloadClient gets
 * Setup.exe, either by copying it from the first house share that has it (LAN) or by a resumable
 * HTTP download from ClientUrl, then unpacks it as a zip into the root and deletes it. Progress
 * goes through one report callback that takes a message, a count done and a total.
 * CopyLauncherFiles and ApplyServerMode then place the launcher and a server-mode.txt under the
 * game, and IsLanBuild reads that file when the launcher runs from there.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace Launcher
{
    // Gets the game onto disk for BootstrapForm: finds an existing client, or fetches Setup.exe
    // (a self-extracting zip of the game folder) and unpacks it, then installs the launcher.
    public static class GameBootstrap
    {
        /// <summary>
        /// Shared by IsLanBuild and ApplyServerMode, so the file one writes is the file the other
        /// reads.
        /// </summary>
        const string ServerModeFileName = "server-mode.txt";
        const string SetupName = "Setup.exe";

        /// <summary>
        /// Read from the ClientUrl appSetting when the class is first used, with a built-in
        /// fallback; it is a writable static, so a later assignment changes where Download fetches
        /// from.
        /// </summary>
        public static string ClientUrl = ConfigurationManager.AppSettings["ClientUrl"]
            ?? "https://download.example/Setup.exe";
        // Tried in order: the house share by IP (filled in by the house), then the server by name.
        public static string HouseShares = ConfigurationManager.AppSettings["HouseShares"]
            ?? @"\\house-ip.example\war;\\houseserver.example\war";

        /// <summary>
        /// True only when server-mode.txt next to the running executable exists and its trimmed
        /// text is "lan" in any case, so " LAN\r\n" counts; a missing file, any other text or any
        /// read error gives false.
        /// </summary>
        public static bool IsLanBuild()
        {
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServerModeFileName);
                return File.Exists(p) && File.ReadAllText(p).Trim().Equals("lan", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks only that the first two bytes are 'M' then 'Z', the DOS executable signature;
        /// ReadByte gives -1 at end of file, so an empty or one-byte file fails, as do a missing
        /// path and any I/O error.
        /// </summary>
        public static bool IsValidWarExe(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                using (var fs = File.OpenRead(path))
                    return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks one level deep only: the root itself first, then each direct subfolder in the
        /// order Directory.GetDirectories lists them, returning the first that holds a valid
        /// WAR.exe; a null or empty root, a missing folder or no match gives null.
        /// </summary>
        public static string FindValidGameRoot(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;
            if (IsValidWarExe(Path.Combine(root, "WAR.exe"))) return root;
            foreach (string sub in Directory.GetDirectories(root))
                if (IsValidWarExe(Path.Combine(sub, "WAR.exe"))) return sub;
            return null;
        }

        public static int ScoreExistingClient(string root)
        {
            // Counts .myp files directly in root only, since GetFiles searches just the top
            // directory here; a missing folder scores 0.
            return Directory.Exists(root) ? Directory.GetFiles(root, "*.myp").Length : 0;
        }

        public static void DownloadClient(string root, bool lan, Action<string, long, long> report)
        {
            // Root is created first so that Setup.exe can be written into it; either source leaves
            // Setup.exe at root before it is opened as a zip.
            Directory.CreateDirectory(root);
            string setup = Path.Combine(root, SetupName);
            if (lan) CopyFromHouseShare(setup, report);
            else Download(setup, report);

            using (ZipArchive zip = ZipFile.OpenRead(setup))
            {
                // Total counts directory entries as well as files, so the report reaches total of
                // total when the last entry is handled.
                int done = 0, total = zip.Entries.Count;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string dest = Path.Combine(root, entry.FullName);
                    // An entry with an empty Name is a directory entry (its FullName ends in a
                    // slash), so only the folder is created.
                    if (entry.Name.Length == 0)
                        Directory.CreateDirectory(dest);
                    else
                    {
                        // A file can come before its folder entry or have none, so each file's
                        // parent folder is created; the true argument overwrites files left by an
                        // earlier install.
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        entry.ExtractToFile(dest, true);
                    }
                    report("Unpacking game files…", ++done, total);
                }
            }
            // Runs only after every entry is unpacked; an exception during extraction propagates
            // first and leaves Setup.exe in root.
            File.Delete(setup);
        }

        static void CopyFromHouseShare(string setup, Action<string, long, long> report)
        {
            // Shares are split on ';' with empty pieces dropped and each is trimmed, so "a; b;"
            // tries a and then b; the first share that has Setup.exe is copied and the method
            // returns.
            string[] shares = HouseShares.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string share in shares)
            {
                string src = Path.Combine(share.Trim(), SetupName);
                if (!File.Exists(src)) continue;
                // The share file's size gives the progress total, and the copy starts at 0 because
                // File.Create truncates any earlier Setup.exe; share copies never resume.
                long total = new FileInfo(src).Length;
                using (var input = File.OpenRead(src))
                using (var output = File.Create(setup))
                    Copy(input, output, 0, total, "Copying Setup.exe from " + share.Trim() + "…", report);
                return;
            }
            // Reached only when no share had Setup.exe; the message lists every share tried.
            throw new IOException("Setup.exe not found on the house share (tried " + string.Join(", ", shares) + ")");
        }

        // Resumes a partial download: 206 appends to the .part file, 200 starts it over.
        static void Download(string setup, Action<string, long, long> report)
        {
            // Bytes go to Setup.exe.part and are renamed only once complete, so an interrupted run
            // leaves the part file for the next call to resume from; with 100 bytes kept, AddRange
            // asks for "bytes=100-".
            string part = setup + ".part";
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            var req = (HttpWebRequest)WebRequest.Create(ClientUrl);
            if (have > 0) req.AddRange(have);
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // Any status other than 206 means the server ignored the range and is sending the
                // whole file, so have drops to 0 and the part file is recreated instead of
                // appended to.
                if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                // ContentLength counts only the bytes in this response, so the bytes already on
                // disk are added: 100 kept plus 900 sent gives a total of 1000. When the server
                // sends no length (-1), the total reported is 0.
                long total = resp.ContentLength >= 0 ? have + resp.ContentLength : 0;
                using (Stream input = resp.GetResponseStream())
                using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    Copy(input, output, have, total, "Downloading Setup.exe…", report);
            }
            // File.Move throws when the destination exists, so a Setup.exe left from an earlier
            // run is removed first.
            if (File.Exists(setup)) File.Delete(setup);
            File.Move(part, setup);
        }

        static void Copy(Stream input, Stream output, long got, long total, string msg, Action<string, long, long> report)
        {
            // Copies in 1 MiB chunks and reports once before the first read, so a resumed copy
            // starts at its kept count, for example 100, and again after each write; got includes
            // the bytes that were already present.
            var buf = new byte[1 << 20];
            int n;
            report(msg, got, total);
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                output.Write(buf, 0, n);
                got += n;
                report(msg, got, total);
            }
        }

        public static void CopyLauncherFiles(string launcherDir)
        {
            // Both paths are normalised and stripped of trailing separators, so one folder written
            // with or without a slash compares equal and Substring(src.Length) below gives a
            // suffix that starts with a separator.
            string src = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
            string dst = Path.GetFullPath(launcherDir).TrimEnd('\\', '/');
            // When the launcher already runs from the target folder, each file would be copied
            // onto itself, so nothing is done; the comparison ignores case.
            if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(dst);
            // The list is taken before copying, so a launcher folder inside the source is not copied into itself.
            foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // For example, src C:\Dl, file C:\Dl\sub\a.dll and dst C:\Game\Launcher give
                // C:\Game\Launcher\sub\a.dll.
                string dest = dst + file.Substring(src.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
            }
        }

        public static void ApplyServerMode(string launcherDir, bool lan)
        {
            Directory.CreateDirectory(launcherDir);
            // Writes exactly "lan" or "internet" with no newline; IsLanBuild treats any text other
            // than "lan" as the internet build.
            File.WriteAllText(Path.Combine(launcherDir, ServerModeFileName), lan ? "lan" : "internet");
        }
    }
}
