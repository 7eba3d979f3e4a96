/*
 * Rewrites ability tables inside a MYP archive, normally the live data.myp, so a fixed set of
 * custom aura ids gets its own names, tooltips, card objects, AP/CD rows and csv effect icons, and
 * loses its requirement records. PatchMypFile opens the archive exclusively, runs
 * GuardStockDataMypWritable, calls PatchWithResult, guards again and only then saves.
 * PatchWithResult skips when IsAuraInjectAlreadyComplete passes. Otherwise it restores stock
 * tables from data.myp.bak-lobby or the aura-repair folder, runs Diagnose, applies each table
 * patch and finishes with Verify8010PostInject. Table entries are addressed by 64-bit hash keys,
 * and binary rows are found by scanning for little-endian id bytes rather than through a parsed
 * index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WarZoneLib;

namespace Launcher
{
    /// <summary>Play-time inject into data.myp ability string tables (bytes match in-game client path).</summary>
    public static class PatchAbilityData
    {
        /// <summary>
        /// When set, LogInfo sends each message here instead of to the console. It is a plain
        /// static delegate, so the last assignment applies to all callers in the process.
        /// </summary>
        public static Action<string> LogSink;
        /// <summary>
        /// Appears only in log lines and in the Reason of a skipped result. Nothing compares it
        /// with data stored inside the archive, so changing it does not force a new inject;
        /// IsAuraInjectAlreadyComplete judges by table content alone.
        /// </summary>
        public const string InjectBuild = "20260903-sharedAuraRebrand";
        public const bool EmergencyDisableAuraInject = false;
        /// <summary>Optional folder holding staged stock table bins.</summary>
        public static string RepairFolder;
        /// <summary>Details from the most recent inject attempt (for Play popups).</summary>
        public static InjectResult LastResult;
        /// <summary>
        /// Size floor that separates a complete stock archive from a truncated one. For example, a
        /// 40,000,000-byte data.myp fails it in TryRestoreDataMypIfNameTableMissing, PatchMypFile,
        /// GuardStockDataMypWritable and Diagnose, while a 58,000,000-byte file passes.
        /// </summary>
        private const long Min148DataMypBytes = 55000000L;
        /// <summary>
        /// Floor for the number of entries actually loaded into the MFT dictionary.
        /// </summary>
        private const int Min148EntryCount = 4500;
        /// <summary>
        /// Floor for the FileCount the archive header declares. Comparing it with the loaded entry
        /// count lets GuardStockDataMypWritable tell an archive whose header promises many files
        /// but whose dictionary loaded few (an interrupted read) from one that really is small.
        /// </summary>
        private const uint Min148FileCount = 4500;
        /// <summary>
        /// Ability id whose AP/CD row and 133-byte object record are the clone sources for aura
        /// cards. Diagnose fails a stock archive whose AP/CD table lacks this row. PatchApCdRows
        /// falls back to the 8010 row when it is absent.
        /// </summary>
        private const int SelfToggleTemplateId = 8006;
        /// <summary>
        /// AP/CD rows are 194 bytes long. The ability id is a little-endian u16 at row byte 36 and
        /// the effect id is a u16 at row byte 38, so idOff - 36 gives the row start. Code elsewhere
        /// reads an AP byte at idOff + 20 (row byte 56) and a cooldown as the int32 at the row
        /// start.
        /// </summary>
        private const int ApCdRowBytes = 194;
        private const int ApCdIdInRow = 36;
        private const int ApCdEffectInRow = 38;
        /// <summary>
        /// Effect ids written at row byte 38. 1405 is the template row's effect:
        /// Verify8010PostInject rejects it on any aura row, and PatchApCdRows aborts its write if
        /// 8006 no longer carries it. 1430 is the single effect kept for 8010, and it ties to the
        /// csv row PatchAbilitiesCsvAuraIcons rewrites.
        /// </summary>
        private const int StandStrongEffectId = 1405;
        private const int MyrmidiaFuryEffectId = 1430;
        // ── Per-aura assets ─────────────────────────────────────────────
        // main abilities.csv row 1430 ("Myrmidia,…") sets tooltips/buttons on abi_em_11.dds
        private const long AbilitiesCsvHash = -6418477353067224073L;
        private const int CompellingGloryCsvIconId = 8079; // unique abi_em_compellingglory.dds
        /// <summary>
        /// Appears only in a log line, to record the icon value the 1430 row moves away from.
        /// </summary>
        private const int StockMyrmidiaCsvIconId = 8063;   // other effects still inherit this
        // every other custom aura gets its own csv row + a unique registered icon slot
        private const int OathtakerEffectId = 28801;
        private const int DaBiggestEffectId = 28802;
        private const int VoidGripEffectId = 28803;
        private const int VaulsEffectId = 28804;
        private const int GraveEffectId = 28805;
        private const int SigmarsRadianceEffectId = 28806;
        private const int IshasEmbraceEffectId = 28807;
        private const int AncestorsHearthEffectId = 28808;
        private const int BloodCovenantEffectId = 28809;
        private const int HarbingersBloomEffectId = 28810;
        private const int GorksGreenGlowEffectId = 28811;
        private const int AqshysRadianceEffectId = 28812;
        private const int RighteousConflagrationEffectId = 28813;
        private const int KhainesWhisperEffectId = 28814;
        private const int GrimnirsFrenzyEffectId = 28815;
        private const int ChraceanPrideEffectId = 28816;
        private const int FlakShrapnelEffectId = 28817;
        private const int DharsVortexEffectId = 28818;
        private const int VenomousShroudEffectId = 28819;
        private const int GiftOfTheChangelingEffectId = 28820;
        private const int WaaaghChopEffectId = 28821;
        private const int DiskOfDharEffectId = 28822;
        private const int BitingSwarmEffectId = 28823;

        /// <summary>
        /// Csv Icon values, written twice (the small and large columns) into each effect's csv row.
        /// Icon 8080 + n pairs with effect 28801 + n; for example, effect 28810 gets icon 8089.
        /// </summary>
        private const int OathtakerCsvIconId = 8080;
        private const int DaBiggestCsvIconId = 8081;
        private const int VoidGripCsvIconId = 8082;
        private const int VaulsCsvIconId = 8083;
        private const int GraveCsvIconId = 8084;
        private const int SigmarsRadianceCsvIconId = 8085;
        private const int IshasEmbraceCsvIconId = 8086;
        private const int AncestorsHearthCsvIconId = 8087;
        private const int BloodCovenantCsvIconId = 8088;
        private const int HarbingersBloomCsvIconId = 8089;
        private const int GorksGreenGlowCsvIconId = 8090;
        private const int AqshysRadianceCsvIconId = 8091;
        private const int RighteousConflagrationCsvIconId = 8092;
        private const int KhainesWhisperCsvIconId = 8093;
        private const int GrimnirsFrenzyCsvIconId = 8094;
        private const int ChraceanPrideCsvIconId = 8095;
        private const int FlakShrapnelCsvIconId = 8096;
        private const int DharsVortexCsvIconId = 8097;
        private const int VenomousShroudCsvIconId = 8098;
        private const int GiftOfTheChangelingCsvIconId = 8099;
        private const int WaaaghChopCsvIconId = 8100;
        private const int DiskOfDharCsvIconId = 8101;
        private const int BitingSwarmCsvIconId = 8102;
        // abilityobjects.dat record = 133 bytes, id (u16) LE at +0, iconId (u16) LE at +45.
        // Clone template = ability 8006 (Stand Strong).
        private const int AbilityObjectStride = 133;
        /// <summary>
        /// The icon u16 inside an object record. BuildAuraObjectClone stamps it and
        /// IsAuraObjectUsable requires it to equal the mapped icon.
        /// </summary>
        private const int AbilityObjectIconOff = 45;
        /// <summary>
        /// Single flags byte. It is cleared to 0 when usability is cleared and must read 0 for
        /// IsAuraObjectUsable to pass.
        /// </summary>
        private const int AbilityObjectFlagsOff = 2;
        // Usability gate fields (u16 LE).
        private const int AbilityObjectMinRankKotbsOff = 10;
        private const int AbilityObjectMinRankAaOff = 78;
        private const int AbilityObjectSpecOff = 49;       // u8 specialization tag (0 = none)
        private const int AbilityObjectMinRankAltOff = 111;
        private const int AbilityObjectCareerOff133 = 125;     // u8 CareerLine package (single byte)
        /// <summary>
        /// Donor and destination ids for PatchShieldSweepAbility. It copies the 539 object record
        /// and AP/CD row onto 1361 and sets the +125 byte to 1.
        /// </summary>
        private const int ShieldSweepDonorId = 539;
        private const int ShieldSweepDestId = 1361;
        private const byte ShieldSweepCareerPackage = 1;
        /// <summary>
        /// Stock icon values that PaintDestIcon and PatchApCdRows search for inside a copied row
        /// and replace with the target icon. Icon 175 must not remain anywhere in an aura object
        /// for IsAuraObjectUsable to pass.
        /// </summary>
        private const int StockTauntIconId = 90;     // stock unique "Taunt" icon
        private const int StandStrongIconId = 175;   // fist art every other provoke card clones
        private const int LegacyCustomIconId = 7994; // broken icon from earlier builds
        /// <summary>
        /// The icon every aura object receives (see TankAuraIconIds). Because it is also one of the
        /// search values in PaintDestIcon, PaintU16 skips it when the target icon is 20, since from
        /// equals to.
        /// </summary>
        private const int KotbsAuraIconId = 20;

        /// <summary>
        /// Writes to LogSink when a sink is set and to the console otherwise, never both.
        /// </summary>
        private static void LogInfo(string msg)
        {
            if (LogSink != null)
            {
                LogSink(msg);
                return;
            }
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Only checks that the backup file exists in gameRoot; the archive is not opened or
        /// validated. Any exception from path handling counts as no backup.
        /// </summary>
        public static bool HasStockBackup(string gameRoot)
        {
            if (string.IsNullOrEmpty(gameRoot))
                return false;
            try
            {
                return File.Exists(Path.Combine(gameRoot, "data.myp.bak-lobby"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>If the live data.myp lost English ability name tables, restore from bak-lobby before inject.</summary>
        public static bool TryRestoreDataMypIfNameTableMissing(string gameRoot, out string message)
        {
            // message stays null for each no-op return: missing root, missing file, or an archive
            // that looks complete. It is set when a restore happens and when a restore fails. A
            // false result with a non-null message therefore means failure.
            message = null;
            if (string.IsNullOrEmpty(gameRoot))
                return false;
            string mypPath = Path.Combine(gameRoot, "data.myp");
            string backupPath = Path.Combine(gameRoot, "data.myp.bak-lobby");
            if (!File.Exists(mypPath) || !File.Exists(backupPath))
                return false;
            try
            {
                long mypLen = new FileInfo(mypPath).Length;
                bool needs = false;
                // The size test comes first, so a truncated file is restored without being parsed.
                // Only full-size files are opened and probed for the names key.
                if (mypLen < Min148DataMypBytes)
                {
                    needs = true;
                    message = "data.myp truncated (" + mypLen + " bytes) — restoring from data.myp.bak-lobby before aura inject";
                }
                else
                {
                    // FileShare.ReadWrite lets the probe open the file even while another process
                    // has it open for writing. The archive is only read here.
                    using (FileStream fs = File.Open(mypPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        MYP probe = new MYP(MythicPackage.DATA, fs);
                        // The first KnownNameHashes entry is the names key used throughout. Its
                        // absence in a full-size archive triggers the restore just as truncation
                        // does.
                        if (probe.Enteries == null || !probe.Enteries.ContainsKey(KnownNameHashes[0]))
                        {
                            needs = true;
                            message = "English abilitynames table missing (hash 0x" + KnownNameHashes[0].ToString("X16")
                                + ") — restoring data.myp from data.myp.bak-lobby before aura inject";
                        }
                    }
                }

                if (!needs)
                    return false;

                // Before the overwrite, the current file is copied aside with a UTC timestamp
                // suffix in the yyyyMMddHHmmss pattern. If that copy fails, the restore still goes
                // ahead and the log line leaves out the backup path.
                string mypBad = mypPath + ".bad-preplay-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                try { File.Copy(mypPath, mypBad, true); } catch (Exception) { mypBad = null; }
                // Read-only attributes are cleared on both files before File.Copy overwrites the
                // live archive.
                SelfUpdate.TryClearReadOnly(mypPath);
                SelfUpdate.TryClearReadOnly(backupPath);
                // Whole-file replacement. Everything injected earlier is discarded, and the
                // following inject starts again from the backup's content.
                File.Copy(backupPath, mypPath, true);
                long outLen = new FileInfo(mypPath).Length;
                LogInfo(message + " restoredBytes=" + outLen + (mypBad != null ? " backup=" + mypBad : ""));
                return true;
            }
            catch (Exception e)
            {
                // A locked file, a failed copy or a parse error all land here. The message is
                // replaced with the error text and false is returned, the same return value as the
                // nothing-to-do case.
                message = "could not auto-restore data.myp from bak-lobby: " + e.Message;
                LogInfo("FAILED " + message);
                return false;
            }
        }
        /// <summary>True when path is the live client data.myp (repair allowed). False for overlay/patch folder paths.</summary>
        public static bool IsStockDataMypPath(string path)
        {
            // Decides by file name alone, ignoring case. A data.myp in any directory counts, while
            // a differently named copy such as data.myp.bak-lobby does not.
            if (string.IsNullOrEmpty(path))
                return false;
            string name = Path.GetFileName(path);
            return name != null && name.Equals("data.myp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Walks inner exceptions (SharingViolation can be wrapped by MYP/FileStream callers).</summary>
        public static bool IsAccessDenied(Exception e)
        {
            // Walks the InnerException chain and returns true at the first IOException or
            // UnauthorizedAccessException whose message contains one of four phrases. Matching
            // uses message text only, not HResult codes, and other exception types are passed
            // over.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                if (x is IOException || x is UnauthorizedAccessException)
                {
                    string m = x.Message;
                    if ((m ?? "").IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if ((m ?? "").IndexOf("cannot access the file", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if ((m ?? "").IndexOf("access to the path", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    // The broadest phrase: any such exception whose message contains the word
                    // 'denied' matches.
                    if ((m ?? "").IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Failure result with Success left false. PatchMypFile uses it when the exception chain
        /// satisfies IsAccessDenied.
        /// </summary>
        public static InjectResult AccessDeniedResult(string mypPath)
        {
            return new InjectResult
            {
                Reason = "access denied on " + mypPath,
                UserMessage = "Close WAR.exe and WAR-play.exe, then Play again. " +
                    "data.myp is locked — refusing to write a stub archive."
            };
        }

        /// <summary>
        /// PatchMypFile calls this before patching and again before Save. For a path not named
        /// data.myp it returns true at once, so overlay archives are never size- or count-checked
        /// here.
        /// </summary>
        public static bool GuardStockDataMypWritable(MYP myp, string mypPath, out InjectResult fail)
        {
            fail = null;
            if (!IsStockDataMypPath(mypPath))
                return true;
            // A null archive or dictionary counts as 0 entries, which then fails the entry floor
            // below.
            int entries = myp != null && myp.Enteries != null ? myp.Enteries.Count : 0;
            uint mftDecl = myp != null && myp.Header != null ? myp.Header.FileCount : 0;
            long bytes = 0;
            try
            {
                // A failure while reading the file length is swallowed and leaves bytes at 0,
                // which turns off the truncation test further down.
                if (!string.IsNullOrEmpty(mypPath) && File.Exists(mypPath))
                    bytes = new FileInfo(mypPath).Length;
            }
            catch { }

            // The header declares at least 4500 files but the dictionary holds fewer than 4500, so
            // the read stopped short and saving would write a cut-down archive. Example: FileCount
            // 4867 with 1200 entries loaded fails here.
            if (mftDecl >= Min148FileCount && entries < Min148EntryCount)
            {
                fail = new InjectResult
                {
                    Reason = "data.myp load incomplete (" + entries + " entries, header FileCount=" + mftDecl + ")",
                    UserMessage = "Refusing to save data.myp — archive did not fully load (WAR may still have it open). " +
                        "Close WAR and restore from data.myp.bak-lobby if the file is already sparse."
                };
                LogInfo("FAILED " + fail.Reason + " path=" + mypPath + " bytes=" + bytes);
                return false;
            }

            // Any stock archive with fewer than 4500 loaded entries fails, even when its header
            // agrees. This also covers the null-archive case, which counts 0 entries.
            if (entries < Min148EntryCount)
            {
                fail = new InjectResult
                {
                    Reason = "data.myp sparse (" + entries + " entries, expected ~4867)",
                    UserMessage = "Refusing to save data.myp — entry count " + entries + " is far below stock ~4867. " +
                        "Close WAR and restore data.myp.bak-lobby over data.myp."
                };
                LogInfo("FAILED " + fail.Reason + " path=" + mypPath + " bytes=" + bytes);
                return false;
            }
            // The bytes > 0 condition keeps an unreadable length from being reported as
            // truncation.
            if (bytes > 0 && bytes < Min148DataMypBytes)
            {
                fail = new InjectResult
                {
                    Reason = "data.myp truncated (" + bytes + " bytes, need ~58 MB 1.4.8)",
                    UserMessage = "Refusing to save data.myp — file is truncated (" + bytes + " bytes). " +
                        "Restore data.myp.bak-lobby over data.myp."
                };
                LogInfo("FAILED " + fail.Reason + " path=" + mypPath);
                return false;
            }
            return true;
        }

        /// <summary>Stock 1.4.8 keeps ability strings and AP/CD in data.myp; overlay myps may override.</summary>
        public static string[] CollectDataMypPaths(string gameRoot)
        {
            // Order of the result: gameRoot's data.myp, then each hard-coded install root's
            // data.myp, then other .myp files in gameRoot that hold any ability table. Paths are
            // made absolute and de-duplicated ignoring case, so a file reached twice appears once.
            List<string> list = new List<string>();
            AddMyp(list, gameRoot);
            foreach (string root in KnownInstallRoots)
                AddMyp(list, root);
            AddAbilityOverrideMyps(list, gameRoot);
            return list.ToArray();
        }

        /// <summary>One line per top-level .myp on the stock tree (source-client asset inventory).</summary>
        public static void LogHoverPackInventory(string gameRoot)
        {
            // Diagnostic only. Each top-level .myp is opened read-only and its ability table keys
            // are logged; nothing is modified.
            LogInfo("HOVER-SRC typical 1.4.8 myps: data (names/desc/objects/APCD), interface (DDS), art/art2/art3, world, audio, vo_*, video/movie, patch/wartest overlay, mft, asset, bloodhunt");
            if (string.IsNullOrEmpty(gameRoot) || !Directory.Exists(gameRoot))
            {
                LogInfo("HOVER-SRC gameRoot missing " + gameRoot);
                return;
            }
            string[] myps;
            try { myps = Directory.GetFiles(gameRoot, "*.myp"); }
            catch (Exception e)
            {
                LogInfo("HOVER-SRC list failed: " + e.Message);
                return;
            }
            // An empty result is logged, and the loop below then runs zero times.
            if (myps.Length == 0)
                LogInfo("HOVER-SRC no *.myp in " + gameRoot);
            // Sorted so the log order stays the same from run to run whatever order the file
            // system returns.
            Array.Sort(myps, StringComparer.OrdinalIgnoreCase);
            foreach (string path in myps)
            {
                try
                {
                    FileInfo fi = new FileInfo(path);
                    using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Every .myp is parsed as a DATA package. A file that cannot be parsed
                        // that way throws, the error is logged for that file only, and the scan
                        // continues.
                        MYP m = new MYP(MythicPackage.DATA, fs);
                        int n = m.Enteries != null ? m.Enteries.Count : 0;
                        // A null dictionary throws here and is caught by the per-file handler as a
                        // probe failure.
                        bool names = m.Enteries.ContainsKey(KnownNameHashes[0]);
                        bool desc = m.Enteries.ContainsKey(EnglishDescHash);
                        bool apCd = m.Enteries.ContainsKey(ApCdHash);
                        bool objs = m.Enteries.ContainsKey(AbilityObjectHash);
                        LogInfo("HOVER-SRC " + fi.Name + " bytes=" + fi.Length + " entries=" + n
                            + " names=" + names + " desc=" + desc + " apCd=" + apCd + " obj=" + objs
                            + (names || desc || apCd || objs ? " OVERRIDE_CANDIDATE" : " (no ability hashes)"));
                    }
                }
                catch (Exception e)
                {
                    LogInfo("HOVER-SRC probe fail " + path + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Adds other .myp files in gameRoot that carry at least one ability table key. It skips
        /// data.myp itself, paths already listed, and names matching interface or the
        /// art/audio/vo_/video/movie prefixes. Files that cannot be opened are left out without a
        /// log line.
        /// </summary>
        private static void AddAbilityOverrideMyps(List<string> list, string gameRoot)
        {
            if (string.IsNullOrEmpty(gameRoot) || !Directory.Exists(gameRoot))
                return;
            string[] myps;
            try { myps = Directory.GetFiles(gameRoot, "*.myp"); }
            catch (Exception) { return; }
            foreach (string path in myps)
            {
                string name = Path.GetFileName(path);
                if (name != null && name.Equals("data.myp", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (AlreadyListed(list, path))
                    continue;
                string lower = name != null ? name.ToLowerInvariant() : "";
                // Prefix test on the lowercased file name, so art2.myp and artwork.myp are both
                // excluded before any parsing. A null name becomes an empty string and passes this
                // filter.
                if (lower == "interface.myp" || lower.StartsWith("art") || lower.StartsWith("audio")
                    || lower.StartsWith("vo_") || lower.StartsWith("video") || lower.StartsWith("movie"))
                    continue;
                AbilityTablePresence pres;
                if (!TryGetAbilityTablePresence(path, out pres) || !pres.Any)
                    continue;
                try
                {
                    string full = Path.GetFullPath(path);
                    list.Add(full);
                    LogInfo("OVERRIDE myp has ability tables: " + full + " " + pres);
                }
                catch { }
            }
        }

        /// <summary>
        /// Compares absolute paths ignoring case. If GetFullPath throws, the path counts as not
        /// listed.
        /// </summary>
        private static bool AlreadyListed(List<string> list, string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                for (int i = 0; i < list.Count; i++)
                {
                    if (string.Equals(list[i], full, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns false only when opening or parsing fails. A parsed archive with none of the four
        /// keys returns true with every flag false, and the caller then checks Any.
        /// </summary>
        private static bool TryGetAbilityTablePresence(string mypPath, out AbilityTablePresence presence)
        {
            presence = new AbilityTablePresence();
            try
            {
                using (FileStream fs = File.Open(mypPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    MYP m = new MYP(MythicPackage.DATA, fs);
                    presence.EnglishNames = m.Enteries.ContainsKey(KnownNameHashes[0]);
                    presence.EnglishDesc = m.Enteries.ContainsKey(EnglishDescHash);
                    presence.ApCd = m.Enteries.ContainsKey(ApCdHash);
                    presence.Objects = m.Enteries.ContainsKey(AbilityObjectHash);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts either a directory or a path ending in data.myp; anything else gets data.myp
        /// appended. Example: D:\Games\X becomes D:\Games\X\data.myp, while D:\Games\X\data.myp is
        /// used as is. Missing files and duplicates are skipped, and exceptions are swallowed.
        /// </summary>
        private static void AddMyp(List<string> list, string rootOrFile)
        {
            if (string.IsNullOrEmpty(rootOrFile))
                return;
            string candidate = rootOrFile;
            if (!candidate.EndsWith("data.myp", StringComparison.OrdinalIgnoreCase))
                candidate = Path.Combine(rootOrFile, "data.myp");
            try
            {
                if (!File.Exists(candidate))
                    return;
                string full = Path.GetFullPath(candidate);
                for (int i = 0; i < list.Count; i++)
                {
                    if (string.Equals(list[i], full, StringComparison.OrdinalIgnoreCase))
                        return;
                }
                list.Add(full);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves gameRoot\data.myp and delegates to PatchMypFile. When the file is missing,
        /// false is returned before PatchMypFile runs and LastResult is left unchanged.
        /// </summary>
        public static bool PatchGameRoot(string gameRoot)
        {
            if (string.IsNullOrEmpty(gameRoot))
                return false;
            string mypPath = Path.Combine(gameRoot, "data.myp");
            if (!File.Exists(mypPath))
            {
                LogInfo("FAILED data.myp missing at " + mypPath);
                return false;
            }
            return PatchMypFile(mypPath);
        }

        /// <summary>
        /// Write path for one archive: check size, open exclusively, guard, patch, guard again,
        /// save. It returns true for a skipped inject and for a successful save, and false
        /// otherwise; LastResult carries the detail in each case.
        /// </summary>
        public static bool PatchMypFile(string mypPath)
        {
            if (string.IsNullOrEmpty(mypPath) || !File.Exists(mypPath))
            {
                LogInfo("FAILED data.myp missing at " + mypPath);
                LastResult = new InjectResult { Reason = "data.myp missing" };
                return false;
            }
            LogInfo("Play inject myp=" + Path.GetFullPath(mypPath));
            // gameRoot is taken from the archive's own directory, so backup and repair lookups use
            // the folder of the file being patched rather than the launcher's configured root.
            string gameRoot = null;
            try { gameRoot = Path.GetDirectoryName(Path.GetFullPath(mypPath)); }
            catch { }
            try
            {
                // The size check runs before opening, so a file already known to be truncated is
                // never locked exclusively.
                if (IsStockDataMypPath(mypPath))
                {
                    long bytes = new FileInfo(mypPath).Length;
                    if (bytes < Min148DataMypBytes)
                    {
                        LastResult = new InjectResult
                        {
                            Reason = "data.myp truncated (" + bytes + " bytes, need ~58 MB 1.4.8)",
                            UserMessage = "data.myp is truncated — close WAR and restore data.myp.bak-lobby over data.myp."
                        };
                        LogInfo("FAILED " + LastResult.Reason);
                        return false;
                    }
                }

                // With FileShare.None the open throws while another process holds the file, and
                // while it is open no other process can read or write it. The catch below turns
                // such an error into AccessDeniedResult.
                using (FileStream fs = File.Open(mypPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    MYP myp = new MYP(MythicPackage.DATA, fs);
                    InjectResult guardFail;
                    // The first guard stops everything if the archive loaded incompletely, before
                    // any table is changed.
                    if (!GuardStockDataMypWritable(myp, mypPath, out guardFail))
                    {
                        LastResult = guardFail;
                        return false;
                    }

                    InjectResult patchResult = PatchWithResult(myp, gameRoot, mypPath);
                    LastResult = patchResult;
                    // A Skipped result returns true without calling Save. That covers both an
                    // already-patched archive and an unsupported client.
                    if (patchResult.Skipped)
                        return true;
                    if (patchResult.Success)
                    {
                        InjectResult saveFail;
                        // The second guard re-checks the archive state after the table edits and
                        // before Save is called.
                        if (!GuardStockDataMypWritable(myp, mypPath, out saveFail))
                        {
                            LastResult = saveFail;
                            LogInfo("FAILED refusing Save after inject: " + saveFail.Reason);
                            return false;
                        }
                        myp.Save();
                        // Flush(true) also flushes the operating system's buffers to disk before
                        // the handle closes.
                        fs.Flush(true);
                    }
                    else
                        LogInfo("FAILED aura inject into " + mypPath + ": " + patchResult.Reason);
                    // A failed patch returns false without calling Save.
                    return patchResult.Success;
                }
            }
            catch (Exception e)
            {
                LogInfo("FAILED ability inject at " + mypPath + ": " + e.Message);
                // Locking errors get the fixed close-the-game message. Any other exception's text
                // becomes the Reason, with UserMessage left null.
                LastResult = IsAccessDenied(e)
                    ? AccessDeniedResult(mypPath)
                    : new InjectResult { Reason = e.Message };
                return false;
            }
        }

        /// <summary>
        /// For callers that already hold an open archive. PatchWithResult runs with no path, so the
        /// archive is treated as stock data.myp; nothing here calls Save, so the caller must.
        /// </summary>
        public static bool Patch(MYP myp)
        {
            InjectResult r = PatchWithResult(myp);
            LastResult = r;
            if (r.Skipped)
                return true;
            return r.Success;
        }

        public static InjectResult PatchWithResult(MYP myp, string gameRoot = null, string mypPath = null)
        {
            InjectResult result = new InjectResult();
            if (myp == null)
            {
                result.Reason = "myp is null";
                return result;
            }
            // A null or empty path counts as stock, so Patch(myp) gets the full stock pipeline,
            // including restore, csv and requirement edits.
            bool stockMyp = IsStockDataMypPath(mypPath) || string.IsNullOrEmpty(mypPath);

            // Idempotency gate. A fully patched archive is reported as Success plus Skipped
            // without reading repair files or changing tables.
            if (IsAuraInjectAlreadyComplete(myp))
            {
                LogInfo("SKIPPED aura inject build " + InjectBuild + " — "
                    + (stockMyp ? "data.myp" : Path.GetFileName(mypPath ?? "myp"))
                    + " already patched (verify PASS)");
                result.Success = true;
                result.Skipped = true;
                result.Reason = "already at build " + InjectBuild;
                return result;
            }

            // Restore broken/missing stock text tables in-place.
            int restored = stockMyp ? RestoreStockTables(myp, gameRoot) : 0;
            // Diagnose runs after any restore, so its verdict reflects the repaired tables.
            InjectResult preflight = Diagnose(myp, gameRoot, mypPath);
            if (stockMyp)
            {
                string manifestReason;
                int binCount;
                // A stock archive needs either a complete aura-repair pack or no bins at all plus
                // a bak-lobby backup. A partial pack stops the inject here, even though the
                // restore above has already run.
                if (!TryValidateAuraRepairPack(gameRoot, out manifestReason, out binCount))
                {
                    result.Reason = manifestReason;
                    result.UserMessage = manifestReason;
                    LogInfo("FAILED preflight: " + manifestReason);
                    return result;
                }
            }

            // Unsupported clients become a Skipped result; any other failed preflight that carries
            // a UserMessage becomes a failure. A failed preflight without a UserMessage falls
            // through and patching goes on.
            if (preflight.UnsupportedClient || (!preflight.Success && !string.IsNullOrEmpty(preflight.UserMessage) && !preflight.UnsupportedClient))
            {
                if (preflight.UnsupportedClient)
                {
                    LogInfo("SKIPPED aura inject build " + InjectBuild + ": " + preflight.Reason);
                    if (!string.IsNullOrEmpty(preflight.UserMessage))
                        LogInfo(preflight.UserMessage);
                    preflight.Skipped = true;
                    return preflight;
                }
                result.Reason = preflight.Reason;
                result.UserMessage = preflight.UserMessage;
                LogInfo("FAILED preflight: " + preflight.Reason);
                // Extra hint only when nothing was restored and the names key is still absent.
                if (stockMyp && restored == 0 && !myp.Enteries.ContainsKey(KnownNameHashes[0]))
                    LogInfo("FAILED aura-repair restored=0 and English name table hash 0x"
                        + KnownNameHashes[0].ToString("X16") + " still missing — restore data.myp.bak-lobby");
                return result;
            }

            LogHoverPackInventory(gameRoot);
            LogInfo("aura inject build " + InjectBuild
                + " (hover: client abilitydesc+objects+AP/CD; F_CHARACTER_INFO sends id+rank only, no tooltip body)");

            // Presence is read after the restore, so tables inserted from backup count as present.
            AbilityTablePresence presence = GetAbilityTablePresence(myp);
            bool overlay = !stockMyp;
            // Each step below runs only if its table exists, or for csv and requirements only on
            // stock archives. A skipped step counts as success. The statements run in order: csv,
            // AP/CD, objects, requirements.
            bool csvOk = !stockMyp || PatchAbilitiesCsvAuraIcons(myp);
            bool apCdOk = !presence.ApCd || PatchApCdRows(myp);
            bool objectOk = !presence.Objects || PatchAbilityObjects(myp);
            // Shield Sweep counts as successful without a Shield Sweep step running here; the log
            // further down reports it as skipped.
            bool shieldSweepOk = true;
            bool requirementOk = !stockMyp || PatchAbilityRequirementExport(myp);
            int patchedStringTables = 0;
            HashSet<long> patchedHashes = new HashSet<long>();
            // Starting values: an overlay without the names key counts names as done, and any
            // archive without the desc key counts descriptions as done, so absent tables do not
            // fail the result on their own.
            bool gloryNamePatched = !stockMyp && !presence.EnglishNames;
            bool descPatched = !presence.EnglishDesc;
            // Each language path is hashed with MYP.HashWAR to get its key. Paths containing desc
            // or tooltip are rewritten as description tables and the rest as name tables.
            // PatchHash returns false for absent keys, so missing languages are skipped.
            foreach (string path in StringTablePaths)
            {
                long hash = MYP.HashWAR(path);
                bool isDesc = path.IndexOf("desc", StringComparison.OrdinalIgnoreCase) >= 0
                    || path.IndexOf("tooltip", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!PatchHash(myp, hash, !isDesc, isDesc))
                    continue;
                patchedHashes.Add(hash);
                patchedStringTables++;
                LogInfo("patched string table " + path + " hash 0x" + hash.ToString("X16"));
                // Only the English paths set the success flags; other languages only add to the
                // count.
                if (path.IndexOf("english/abilitynames", StringComparison.OrdinalIgnoreCase) >= 0)
                    gloryNamePatched = true;
                if (path.IndexOf("english/abilitydesc", StringComparison.OrdinalIgnoreCase) >= 0)
                    descPatched = true;
            }

            // Second pass for name keys the path loop did not produce. It patches them directly by
            // key, and patchedHashes keeps a table from being rewritten twice.
            foreach (long hash in KnownNameHashes)
            {
                if (patchedHashes.Contains(hash))
                    continue;
                if (PatchHash(myp, hash, true, false))
                {
                    patchedHashes.Add(hash);
                    patchedStringTables++;
                    if (hash == KnownNameHashes[0])
                        gloryNamePatched = true;
                }
            }

            // The same fallback for the desc key, in case the path loop did not reach it.
            if (!patchedHashes.Contains(EnglishDescHash) && PatchHash(myp, EnglishDescHash, false, true))
            {
                patchedHashes.Add(EnglishDescHash);
                patchedStringTables++;
                descPatched = true;
            }

            // Log-only check of rows 8010, 8305 and 1352; it does not affect the result.
            LogNameRepair(myp);

            if (patchedStringTables == 0)
                LogInfo((overlay ? "No overlay string tables patched" : "No ability name/desc tables patched")
                    + " — bar may still show stock Taunt");
            else
                LogInfo((overlay ? "Overlay" : "Tank aura")
                    + " names+tooltips written to " + patchedStringTables + " client string table(s) (IDs 8010/1389/8991/8305/1697/9322); restored=" + restored);

            if (presence.EnglishNames && gloryNamePatched)
                LogInfo("English name tab: 1389 Oathtaker's Grudge / 8010 Compelling Glory / 9322 Ruinous Presence");
            else if (presence.EnglishNames)
                LogInfo("English name tab missing Axe Toss / aura IDs — client may still hide auras");

            if (presence.EnglishDesc && descPatched)
            {
                LogInfo("English tooltip tab: Compelling Glory card text + Stacks alongside other auras.");
                LogInfo("8010 desc uses 8006 row shape (You … flavor, no Type/Cost, no {COM_*}) in abilitydesc 0x057F8600");
            }
            else if (presence.EnglishDesc)
                LogInfo("FAILED DESC INJECT — client will keep stock Taunt tooltip until descriptions are rewritten");

            if (presence.ApCd && !apCdOk)
                LogInfo("FAILED AP/CD clone — card will keep stock Taunt AP 20 / CD 15000ms");
            else if (presence.ApCd)
                LogInfo("AP/CD rows cloned from Stand Strong " + SelfToggleTemplateId + " (No Cost / toggled card stats)");

            if (presence.Objects && !objectOk)
                LogInfo("FAILED ability-object card patch — red icon / stock taunt tooltip may remain");
            else if (presence.Objects)
                LogInfo("Ability objects patched: card clone + IconId + spec 0 (no Path of Vigilance) (0x4BE40EEE)");
            if (presence.Objects && !shieldSweepOk)
                LogInfo("FAILED Shield Sweep 1361<-539 object clone — IB skill may stay greyed");
            else if (presence.Objects)
                LogInfo("Shield Sweep ability object inject SKIPPED (emergency ability-book restore)");

            if (stockMyp && !csvOk)
                LogInfo("FAILED abilities.csv Icon remap — tank auras may still show Stand Strong fist / stock icons");
            else if (stockMyp)
                LogInfo("abilities.csv aura Icons: 1430→8079 + 28801–28805→8080–8084 (dedicated abi_em_*)");

            if (stockMyp && !requirementOk)
                LogInfo("FAILED AbilityRequirementExport strip — dest IDs may stay on GetBlockedAbilities");

            // Verification reads each table back through the archive object, so it sees what the
            // earlier UpdateFile calls stored rather than the local buffers the steps built.
            bool verifyOk = !stockMyp || Verify8010PostInject(myp);
            if (stockMyp && !verifyOk)
                LogInfo("FAILED post-inject verify 8010 — hover may still show stock Taunt / Path of Vigilance / fist icon175");

            // Stock success needs objects, csv, at least one string table, names, descriptions and
            // the verify pass. apCdOk and requirementOk are not part of the formula, though
            // Verify8010PostInject still fails on bad tank AP/CD rows. Overlay success needs any
            // ability table plus objects, names and descriptions.
            bool anySuccess = stockMyp
                ? objectOk && shieldSweepOk && csvOk && (patchedStringTables > 0 && gloryNamePatched && descPatched && verifyOk)
                : presence.Any && objectOk && shieldSweepOk && gloryNamePatched && descPatched;
            if (stockMyp && !apCdOk)
                LogInfo("AP/CD clone failed but Play is not blocked — objects/names/csv already written");
            result.Success = anySuccess;
            if (!anySuccess)
            {
                result.Reason = BuildFailureReason(apCdOk, objectOk, patchedStringTables, gloryNamePatched, descPatched);
                // On failure, the RoR path check turns the result into UnsupportedClient plus
                // Skipped with Success still false. Patch and PatchMypFile then return true
                // because Skipped is set, and PatchMypFile does not save.
                string gr = gameRoot ?? GameInstall.GameRootFromLauncher();
                if (IsRorInstallPath(gr))
                {
                    result.UnsupportedClient = true;
                    result.Skipped = true;
                    result.Reason = "RoR client inject failed: " + result.Reason;
                    result.UserMessage = BuildUnsupportedClientMessage(true, gr) + " Detail: " + result.Reason;
                    LogInfo("SKIPPED aura inject on RoR after failed patch: " + result.Reason);
                    return result;
                }
                result.UserMessage = BuildUserFailureMessage(gameRoot, result.Reason);
            }
            return result;
        }

        /// <summary>
        /// Public pass-through to the path-text check.
        /// </summary>
        public static bool IsRorGameRoot(string gameRoot)
        {
            return IsRorInstallPath(gameRoot);
        }

        /// <summary>Preflight only — no writes. Used to auto-repair before notifying the user.</summary>
        public static InjectResult Diagnose(MYP myp, string gameRoot, string mypPath = null)
        {
            // Inspection only. It reads table keys and parses the AP/CD table, but writes nothing
            // except log lines.
            InjectResult result = new InjectResult();
            if (myp == null)
            {
                result.Reason = "myp is null";
                return result;
            }

            // With no gameRoot, the launcher's configured root is used for the RoR check, the
            // backup lookup and the size fallback.
            string root = gameRoot ?? GameInstall.GameRootFromLauncher();
            bool rorPath = IsRorInstallPath(root);
            long mypBytes = 0;
            int entryCount = myp != null && myp.Enteries != null ? myp.Enteries.Count : 0;
            uint mftDecl = myp != null && myp.Header != null ? myp.Header.FileCount : 0;
            bool stockMyp = IsStockDataMypPath(mypPath) || string.IsNullOrEmpty(mypPath);
            try
            {
                // The size comes from mypPath when that file exists, otherwise, for stock, from
                // root\data.myp. An overlay without a readable path keeps mypBytes at 0, which
                // turns off the truncation test.
                if (!string.IsNullOrEmpty(mypPath) && File.Exists(mypPath))
                    mypBytes = new FileInfo(mypPath).Length;
                else if (!string.IsNullOrEmpty(root) && stockMyp)
                {
                    string path = Path.Combine(root, "data.myp");
                    if (File.Exists(path))
                        mypBytes = new FileInfo(path).Length;
                }
            }
            catch { }

            bool mypTruncated = stockMyp && mypBytes > 0L && mypBytes < Min148DataMypBytes;
            // Only stock archives can be flagged truncated or sparse. Sparse means fewer than 4500
            // loaded entries.
            bool mypSparse = stockMyp && (entryCount < Min148EntryCount
                || (mftDecl >= Min148FileCount && entryCount < Min148EntryCount));

            bool hasEnName = myp.Enteries.ContainsKey(KnownNameHashes[0]);
            bool hasEnDesc = myp.Enteries.ContainsKey(EnglishDescHash);
            bool hasApCdTable = myp.Enteries.ContainsKey(ApCdHash);
            bool hasObjectsTable = myp.Enteries.ContainsKey(AbilityObjectHash);
            // A real 1.4.8 data.myp carries EN name + tooltip tables. Objects/APCD live in the same archive.
            bool hasAnyAbilityTables = hasEnName || hasEnDesc || hasApCdTable || hasObjectsTable;
            int templateOff;
            // Parses the whole AP/CD table to check that row 8006 exists; the out offset is not
            // used afterwards.
            bool standStrongOk = hasApCdTable
                && TryGetApCdIdOff(ReadTable(myp, ApCdHash), SelfToggleTemplateId, out templateOff);
            LogInfo("preflight myp=" + (mypPath ?? (root != null ? Path.Combine(root, "data.myp") : "data.myp"))
                + " isDataMyp=" + stockMyp
                + " bytes=" + mypBytes
                + " entries=" + entryCount
                + " headerFileCount=" + mftDecl
                + " rorPath=" + rorPath
                + " enName=" + hasEnName + " enDesc=" + hasEnDesc + " apCd=" + hasApCdTable + " obj=" + hasObjectsTable
                + " standStrong8006=" + standStrongOk);

            // Truncation or sparseness overrides every other finding and ends preflight. The
            // message points at the backup when one exists in root.
            if (mypTruncated || mypSparse)
            {
                bool hasBackup = HasStockBackup(root);
                result.Reason = mypTruncated
                    ? "data.myp truncated (" + mypBytes + " bytes, need ~58 MB 1.4.8)"
                    : "data.myp sparse (" + entryCount + " entries, expected ~4867)";
                result.UserMessage = hasBackup
                    ? result.Reason + " — close WAR, rename data.myp.bak-lobby over data.myp, then Play again from the game-folder launcher."
                    : result.Reason + " — re-run the AlmeNia launcher bootstrap to fetch the full 1.4.8 client (~9.4 GB), or copy a working tree from buildhost.example.";
                return result;
            }

            // An overlay passes if it carries any of the four table keys. Without any, the result
            // is UnsupportedClient, and PatchWithResult returns it as Skipped.
            if (!stockMyp)
            {
                if (!hasAnyAbilityTables)
                {
                    result.UnsupportedClient = true;
                    result.Reason = "overlay missing aura tables (enName=" + hasEnName + " enDesc=" + hasEnDesc + " apCd=" + hasApCdTable + " obj=" + hasObjectsTable + ")";
                    result.UserMessage = "Overlay myp has no aura override tables — skipping.";
                    return result;
                }
                // Overlay myp: inject into the overlay only, never mutate data.myp.
                result.Success = true;
                return result;
            }

            // Stock archives need all four keys. On an RoR path missing the AP/CD or object table,
            // the failure becomes UnsupportedClient; a missing names key gets its own restore
            // message.
            if (!hasEnName || !hasEnDesc || !hasApCdTable || !hasObjectsTable)
            {
                result.Reason = "missing 1.4.8 aura tables (enName=" + hasEnName + " enDesc=" + hasEnDesc
                    + " apCd=" + hasApCdTable + " obj=" + hasObjectsTable + ")";
                if (rorPath)
                {
                    if (!hasApCdTable || !hasObjectsTable)
                    {
                        result.UnsupportedClient = true;
                        result.UserMessage = BuildUnsupportedClientMessage(true, root);
                        return result;
                    }
                }
                if (!hasEnName)
                    result.UserMessage = "English abilitynames table missing from data.myp (hash 0x"
                        + KnownNameHashes[0].ToString("X16")
                        + ") — close WAR, copy data.myp.bak-lobby over data.myp, then Play again.";
                else
                    result.UserMessage = BuildUserFailureMessage(root, result.Reason);
                return result;
            }

            // Template row missing. On an RoR path this returns an unsupported result. Elsewhere,
            // Reason and UserMessage are filled but execution falls through to Success = true, so
            // patching still runs and PatchApCdRows uses its 8010 fallback.
            if (!standStrongOk)
            {
                result.UnsupportedClient = rorPath;
                result.Reason = "Stand Strong " + SelfToggleTemplateId + " missing from AP/CD table 0x"
                    + ApCdHash.ToString("X16") + (rorPath ? " (RoR client)" : "");
                result.UserMessage = rorPath
                    ? BuildUnsupportedClientMessage(true, root)
                    : "1.4.8 AP/CD table missing Stand Strong " + SelfToggleTemplateId
                        + " — restore data.myp from data.myp.bak-lobby or reinstall the stock 1.4.8 client.";
                if (rorPath)
                    return result;
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// The same four key tests as TryGetAbilityTablePresence, run against an archive that is
        /// already open. A null archive or dictionary yields all false.
        /// </summary>
        private static AbilityTablePresence GetAbilityTablePresence(MYP myp)
        {
            AbilityTablePresence p = new AbilityTablePresence();
            if (myp == null || myp.Enteries == null)
                return p;
            p.EnglishNames = myp.Enteries.ContainsKey(KnownNameHashes[0]);
            p.EnglishDesc = myp.Enteries.ContainsKey(EnglishDescHash);
            p.ApCd = myp.Enteries.ContainsKey(ApCdHash);
            p.Objects = myp.Enteries.ContainsKey(AbilityObjectHash);
            return p;
        }

        /// <summary>
        /// Returns null when the key is absent or ReadFile throws.
        /// </summary>
        private static byte[] ReadTable(MYP myp, long hash)
        {
            if (myp == null || !myp.Enteries.ContainsKey(hash))
                return null;
            try { return myp.ReadFile(myp.Enteries[hash]); }
            catch { return null; }
        }

        /// <summary>
        /// Checks the path text only, against three substrings; nothing on disk is inspected. The
        /// segment forms need separators on both sides: C:\Games\RoR\client matches, while
        /// C:\Games\RoR alone does not.
        /// </summary>
        private static bool IsRorInstallPath(string root)
        {
            if (string.IsNullOrEmpty(root))
                return false;
            return root.IndexOf("Return of Reckoning", StringComparison.OrdinalIgnoreCase) >= 0
                || root.IndexOf("\\RoR\\", StringComparison.OrdinalIgnoreCase) >= 0
                || root.IndexOf("/RoR/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// rorPath picks one of two fixed texts; root appears only in the RoR text.
        /// </summary>
        private static string BuildUnsupportedClientMessage(bool rorPath, string root)
        {
            if (rorPath)
                return "Custom tank aura cards need the stock Warhammer Online 1.4.8 client — " +
                    "Return of Reckoning is not supported for name/tooltip inject. " +
                    "Lobby IP was still patched; you can log in, but auras will show as stock Taunt " +
                    "until you install 1.4.8 via the AlmeNia launcher (Internet or LAN bootstrap). " +
                    "Path: " + (root ?? "(unknown)");
            return "This data.myp is missing 1.4.8 ability tables required for custom aura cards. " +
                "Install the stock 1.4.8 client via the AlmeNia launcher, or restore data.myp from data.myp.bak-lobby.";
        }

        /// <summary>
        /// Joins the failing parts with commas. Example: names ok, descs failed and AP/CD failed
        /// give 'english tooltips, AP/CD clone (Stand Strong 8006)'. The result is empty when all
        /// five inputs are fine, as when only csv or verification failed.
        /// </summary>
        private static string BuildFailureReason(bool apCdOk, bool objOk, int patched, bool englishOk, bool descOk)
        {
            List<string> why = new List<string>();
            if (!englishOk)
                why.Add("english names");
            if (!descOk)
                why.Add("english tooltips");
            if (patched == 0)
                why.Add("no string tables patched");
            if (!apCdOk)
                why.Add("AP/CD clone (Stand Strong " + SelfToggleTemplateId + ")");
            if (!objOk)
                why.Add("ability-object card clone (Hold The Line templates)");
            return string.Join(", ", why);
        }

        /// <summary>
        /// Edits the effect csv as ASCII lines. Both Icon columns of the 1430,Myrmidia row become
        /// 8079, one row per other TankAuraCsvIcons entry is upserted, and ability-id rows for
        /// custom and retired ids are deleted. The entry is written only if its bytes changed. The
        /// return value is VerifyAbilitiesCsvFromMyp's result, not the edit's.
        /// </summary>
        private static bool PatchAbilitiesCsvAuraIcons(MYP myp)
        {
            if (myp == null || !myp.Enteries.ContainsKey(AbilitiesCsvHash))
            {
                LogInfo("FAILED abilities.csv hash 0x" + AbilitiesCsvHash.ToString("X16") + " missing — aura icons stay stock");
                return false;
            }
            byte[] raw = myp.ReadFile(myp.Enteries[AbilitiesCsvHash]);
            // Content under 32 bytes counts as empty.
            if (raw == null || raw.Length < 32)
            {
                LogInfo("FAILED abilities.csv empty");
                return false;
            }
            // Decoded and re-encoded as ASCII. Encoding.ASCII turns every byte above 0x7F into
            // '?', so the round trip keeps content intact only for pure-ASCII files.
            string text = Encoding.ASCII.GetString(raw);
            // The line ending style is detected once and reused: any CRLF in the file makes the
            // whole output CRLF.
            string nl = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            bool found = false;
            int upserted = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                // Matched by the literal prefix 1430,Myrmidia; only the first such row is changed.
                if (!lines[i].StartsWith("1430,Myrmidia", StringComparison.Ordinal))
                    continue;
                string[] cols = lines[i].Split(',');
                if (cols.Length < 6)
                {
                    LogInfo("FAILED abilities.csv 1430 row too short");
                    return false;
                }
                string oldSmall = cols[4];
                string oldLarge = cols[5];
                // Columns 4 and 5 (0-based) hold the small and large Icon ids, and both become
                // 8079. Split and Join on plain commas keep all other columns as they were.
                cols[4] = cols[5] = CompellingGloryCsvIconId.ToString();
                lines[i] = string.Join(",", cols);
                LogInfo("abilities.csv effect 1430 Icon " + oldSmall + "/" + oldLarge + " → "
                    + cols[4] + "/" + cols[5] + " (dedicated abi_em_compellingglory; stock "
                    + StockMyrmidiaCsvIconId + " left for other effects)");
                found = true;
                break;
            }
            if (!found)
            {
                LogInfo("FAILED abilities.csv missing 1430,Myrmidia row");
                return false;
            }

            // Every other rebranded aura owns a dedicated render icon via csv effect row Icon id.
            for (int i = 1; i < TankAuraCsvIcons.Length; i++)
            {
                AuraIconSpec spec = TankAuraCsvIcons[i];
                // Row built per effect. For example, effect 28801 yields '28801,Oathtaker Aura
                // Icon,,,8080,8080,,98,28801,1,,,1,,,,,,,'.
                string newRow = spec.EffectId + "," + spec.CsvName + ",,," + spec.CsvIconId + "," + spec.CsvIconId
                    + ",,98," + spec.EffectId + ",1,,,1,,,,,,,";
                // Matched by the id-plus-comma prefix. An existing row is replaced whole,
                // discarding whatever columns it had.
                string effectKey = spec.EffectId + ",";
                bool replaced = false;
                for (int j = 0; j < lines.Length; j++)
                {
                    if (!lines[j].StartsWith(effectKey, StringComparison.Ordinal))
                        continue;
                    lines[j] = newRow;
                    replaced = true;
                    upserted++;
                    LogInfo("abilities.csv refreshed effect " + spec.EffectId + " Icon→" + spec.CsvIconId + " anim=98 like 1430 (" + spec.AbiEmFile + ")");
                    break;
                }
                if (!replaced)
                {
                    // New rows go before a trailing empty element, so a file that ended with a
                    // newline still ends with one after the rejoin.
                    int insertAt = lines.Length;
                    if (insertAt > 0 && string.IsNullOrEmpty(lines[insertAt - 1]))
                        insertAt--;
                    // The list is rebuilt for each insertion; with 22 specs this means at most 22
                    // array copies.
                    List<string> list = new List<string>(lines);
                    list.Insert(insertAt, newRow);
                    lines = list.ToArray();
                    upserted++;
                    LogInfo("abilities.csv inserted effect " + spec.EffectId + " Icon=" + spec.CsvIconId + " anim=98 (" + spec.AbiEmFile + ")");
                }
            }

            // No rebranded aura may leave ability-ID csv rows in this file.
            List<string> tailList = new List<string>(lines);
            // Deletion runs over the full line list after the upserts. The delete set holds
            // ability ids, not the 28801+ effect ids, so the rows just added are kept.
            int deletedAbilityIdRows = DeleteStockAbilityIdCsvRows(tailList);
            lines = tailList.ToArray();
            if (deletedAbilityIdRows > 0)
                LogInfo("abilities.csv deleted stock ability-ID rows=" + deletedAbilityIdRows
                    + " (all tank dest IDs except CG 8010 — match CG: no ability-ID csv row)");

            // Rejoined with the detected line ending. A trailing newline survives because the
            // final empty element is joined too.
            byte[] outRaw = Encoding.ASCII.GetBytes(string.Join(nl, lines));
            // Unchanged bytes skip UpdateFile, so a second run does not rewrite the entry;
            // verification still runs.
            if (BytesEqual(raw, outRaw))
            {
                LogInfo("abilities.csv already patched — skip write");
                return VerifyAbilitiesCsvFromMyp(myp);
            }
            myp.UpdateFile(AbilitiesCsvHash, outRaw);
            bool carriersOk = VerifyAbilitiesCsvFromMyp(myp);
            // Reads the stored entry back, so the log lines below show what the archive returns
            // after UpdateFile.
            string written = Encoding.ASCII.GetString(myp.ReadFile(myp.Enteries[AbilitiesCsvHash]));
            int start = written.IndexOf("1430,Myrmidia", StringComparison.Ordinal);
            // Up to 90 characters from the row start are kept, and the ',8079,8079,' test must
            // fall inside that window.
            string head = start >= 0 ? written.Substring(start, Math.Min(90, written.Length - start)) : "(missing)";
            bool cgOk = head.IndexOf("," + CompellingGloryCsvIconId + "," + CompellingGloryCsvIconId + ",", StringComparison.Ordinal) >= 0;
            LogInfo("verify abilities.csv 1430 Icon row=" + head.Replace('\n', ' ') + " ok=" + cgOk);
            for (int i = 1; i < TankAuraCsvIcons.Length; i++)
            {
                AuraIconSpec spec = TankAuraCsvIcons[i];
                int si = written.IndexOf(spec.EffectId + "," + spec.CsvName, StringComparison.Ordinal);
                bool ok = si >= 0
                    && written.IndexOf("," + spec.CsvIconId + "," + spec.CsvIconId + ",", si, StringComparison.Ordinal) >= 0;
                LogInfo("verify abilities.csv " + spec.EffectId + " Icon=" + spec.CsvIconId + " ok=" + ok);
            }
            LogInfo("abilities.csv aura icon upserted=" + upserted + " cg=" + cgOk + " carriers=" + carriersOk);
            foreach (int id in AllCustomAuraIds)
            {
                if (id == 8010)
                    continue;
                // A row for an id counts as present when it starts the file or follows a newline.
                // For example, a line beginning '1389,' anywhere fails this check for 1389.
                bool none = written.IndexOf("\n" + id + ",", StringComparison.Ordinal) < 0
                    && !written.StartsWith(id + ",", StringComparison.Ordinal);
                LogInfo("verify abilities.csv no ability-ID row " + id + "=" + none + " (CG 8010 has none)");
            }
            return carriersOk;
        }

        /// <summary>Removes stock ability-ID rows for rebranded tank auras (keeps CG 8010 — none existed).</summary>
        private static int DeleteStockAbilityIdCsvRows(List<string> lines)
        {
            // Walks backwards, so RemoveAt does not shift indices still to be visited. A line is
            // deleted when the text before its first comma parses as an int in the delete set.
            // Empty lines and lines without an integer first column are kept.
            if (lines == null)
                return 0;
            int removed = 0;
            HashSet<int> deleteIds = new HashSet<int>(AllCustomAuraIds);
            deleteIds.Remove(8010); // Compelling Glory: template 8006 had NO abilities.csv row — do not add one
            foreach (int id in RetiredLongTauntIds)
                deleteIds.Add(id);
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                string line = lines[i];
                if (string.IsNullOrEmpty(line))
                    continue;
                int comma = line.IndexOf(',');
                if (comma <= 0)
                    continue;
                int id;
                if (!int.TryParse(line.Substring(0, comma), out id))
                    continue;
                if (!deleteIds.Contains(id))
                    continue;
                LogInfo("abilities.csv DELETE ability-ID row " + id + " was=" + (line.Length > 70 ? line.Substring(0, 70) + "…" : line) + " (match CG 8010: no ability-ID csv row)");
                lines.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        private static string BuildUserFailureMessage(string gameRoot, string reason)
        {
            // Suggests the backup restore when data.myp.bak-lobby exists in gameRoot, and a retry
            // otherwise. A null gameRoot always gives the retry text.
            string backup = HasStockBackup(gameRoot)
                ? "Close WAR, restore data.myp from data.myp.bak-lobby, then Play again from the game-folder launcher."
                : "Close WAR and Play again; if it persists, reinstall the 1.4.8 client via the AlmeNia launcher.";
            return "FAILED aura inject (" + reason + ") — " + backup;
        }

        private static bool VerifyAbilitiesCsvFromMyp(MYP myp)
        {
            // Read-only check, used after the csv edit and by IsAuraInjectAlreadyComplete. The
            // 1430 row must carry 8079 twice, each other spec row must carry its icon twice, and
            // no custom ability id other than 8010 may start a line.
            if (myp == null || !myp.Enteries.ContainsKey(AbilitiesCsvHash))
                return false;
            string text = Encoding.ASCII.GetString(myp.ReadFile(myp.Enteries[AbilitiesCsvHash]));
            int start = text.IndexOf("1430,Myrmidia", StringComparison.Ordinal);
            string head = start >= 0 ? text.Substring(start, Math.Min(90, text.Length - start)) : "(missing)";
            bool cgCsv = head.IndexOf("," + CompellingGloryCsvIconId + "," + CompellingGloryCsvIconId + ",", StringComparison.Ordinal) >= 0;
            bool csvOk = cgCsv;
            for (int i = 1; i < TankAuraCsvIcons.Length; i++)
            {
                AuraIconSpec spec = TankAuraCsvIcons[i];
                string row = spec.EffectId + "," + spec.CsvName;
                int si = text.IndexOf(row, StringComparison.Ordinal);
                // The icon pair must begin within 80 characters of where the effect id and csv
                // name were found.
                bool ok = si >= 0
                    && text.IndexOf("," + spec.CsvIconId + "," + spec.CsvIconId + ",", si, StringComparison.Ordinal) >= 0
                    && text.IndexOf("," + spec.CsvIconId + "," + spec.CsvIconId + ",", si, StringComparison.Ordinal) < si + 80;
                if (!ok)
                {
                    int rowIdx = text.IndexOf("\n" + spec.EffectId + ",", StringComparison.Ordinal);
                    if (rowIdx < 0 && text.StartsWith(spec.EffectId + ",", StringComparison.Ordinal))
                        rowIdx = -1;
                    // Fallback that re-finds the row by its newline-anchored id prefix and
                    // searches the first 100 characters of the row. A row at the very start of the
                    // file has no preceding newline, so for it the first 100 characters of the
                    // file are searched.
                    string rowText = rowIdx >= 0 ? text.Substring(rowIdx + 1, Math.Min(100, text.Length - rowIdx - 1))
                        : (text.StartsWith(spec.EffectId + ",", StringComparison.Ordinal)
                            ? text.Substring(0, Math.Min(100, text.Length)) : "");
                    ok = rowText.IndexOf("," + spec.CsvIconId + "," + spec.CsvIconId + ",", StringComparison.Ordinal) >= 0;
                }
                if (!ok)
                    csvOk = false;
            }
            bool noAbilityIdRows = true;
            foreach (int id in AllCustomAuraIds)
            {
                if (id == 8010) continue; // CG has no ability-ID csv row
                bool has = text.IndexOf("\n" + id + ",", StringComparison.Ordinal) >= 0
                    || text.StartsWith(id + ",", StringComparison.Ordinal);
                if (has) noAbilityIdRows = false;
            }
            return cgCsv && csvOk && noAbilityIdRows;
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            // Null on either side counts as different, so a null read never suppresses a write.
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>True when blocking stock string/AP-CD tables are already the rebranded aura payload.</summary>
        public static bool IsAuraInjectAlreadyComplete(MYP myp)
        {
            // Requires the names, desc, object and csv keys; the eight aura names without path or
            // core labels; descriptions meeting the 8010 rules; a passing csv check; and a passing
            // Verify8010PostInject, which also checks objects and tank AP/CD rows. Any failure
            // means a full inject runs. Verify8010PostInject writes its log lines each time this
            // is called.
            if (myp == null || myp.Enteries == null)
                return false;
            if (!myp.Enteries.ContainsKey(KnownNameHashes[0])
                || !myp.Enteries.ContainsKey(EnglishDescHash)
                || !myp.Enteries.ContainsKey(AbilityObjectHash)
                || !myp.Enteries.ContainsKey(AbilitiesCsvHash))
                return false;

            string names = Decode(ReadTable(myp, KnownNameHashes[0]));
            if (!HasAuraNames(names) || NameTableSmashed(names))
                return false;
            string desc = Decode(ReadTable(myp, EnglishDescHash));
            if (!HasAuraDescs(desc))
                return false;
            if (!VerifyAbilitiesCsvFromMyp(myp))
                return false;
            return Verify8010PostInject(myp);
        }

        /// <summary>
        /// Decides per key whether a restore should overwrite it. Missing keys always need it. The
        /// names key needs it when it looks smashed or lacks the aura names, and the desc key when
        /// the desc rules fail. Objects and csv need it whenever the whole archive is not complete,
        /// so they are reset to stock before each full re-patch. Any other key is restored only
        /// when missing.
        /// </summary>
        private static bool NeedsStockTableRestore(MYP myp, long hash)
        {
            if (myp == null)
                return true;
            if (!myp.Enteries.ContainsKey(hash))
                return true;
            if (hash == KnownNameHashes[0])
            {
                string names = Decode(myp.ReadFile(myp.Enteries[hash]));
                return NameTableSmashed(names) || !HasAuraNames(names);
            }
            if (hash == EnglishDescHash)
                return !HasAuraDescs(Decode(myp.ReadFile(myp.Enteries[hash])));
            if (hash == AbilityObjectHash || hash == AbilitiesCsvHash)
                return !IsAuraInjectAlreadyComplete(myp);
            // The names key at index 0 is handled above, so this loop matches only the other name
            // keys, and it judges them by the text of the index-0 table rather than their own.
            foreach (long eh in KnownNameHashes)
            {
                if (eh == hash)
                {
                    string en = Decode(ReadTable(myp, KnownNameHashes[0]));
                    return NameTableSmashed(en) || !HasAuraNames(en);
                }
            }
            return false;
        }

        /// <summary>Restores stock 1.4.8 name/desc/AP-CD/object tables before overlay inject (not overlay-aware).</summary>
        private static int RestoreStockTables(MYP myp, string gameRoot = null)
        {
            // Prefer the live install backup over the staged aura-repair bins.
            int restored = TryRestoreFromBakLobby(myp, gameRoot);

            // Runs after the bak-lobby pass. Keys judged by content (names, desc, objects, csv)
            // are tested again, and if they still fail, the bin overwrites what the backup wrote.
            // Keys judged only by presence are skipped once the backup supplied them. Without a
            // repair folder, only the backup count is returned.
            string folder = FindRepairFolder();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                LogInfo("FAILED name repair pack missing aura-repair at " + folder);
                return restored;
            }

            // The donor is chosen once, before any insert; see FindCompressedDonor.
            MYP.MFTEntry donor = FindCompressedDonor(myp);

            foreach (long hash in RestoreHashes)
            {
                if (!NeedsStockTableRestore(myp, hash))
                {
                    LogInfo("name repair skip hash 0x" + hash.ToString("X16") + " — table already patched");
                    continue;
                }
                // Bins are named by the key in 16 uppercase hex digits. Negative keys appear in
                // two's complement, so -1 would be FFFFFFFFFFFFFFFF.bin.
                string bin = Path.Combine(folder, hash.ToString("X16") + ".bin");
                if (!File.Exists(bin))
                {
                    LogInfo("FAILED stock table missing " + bin);
                    continue;
                }
                byte[] data = File.ReadAllBytes(bin);
                // Bins under 40 bytes count as empty, the same floor InsertOrUpdateTable and
                // PatchHash use.
                if (data == null || data.Length < 40)
                {
                    LogInfo("FAILED stock table empty " + bin);
                    continue;
                }
                if (InsertOrUpdateTable(myp, hash, data, donor, "aura-repair"))
                    restored++;
                else if (!myp.Enteries.ContainsKey(hash))
                    LogInfo("FAILED could not insert missing stock table hash 0x" + hash.ToString("X16")
                        + " — restore data.myp.bak-lobby over data.myp");
            }
            // The logged total includes keys restored in the backup pass, so with content-judged
            // keys counted in both passes it can exceed RestoreHashes.Length.
            LogInfo("name repair restored " + restored + "/" + RestoreHashes.Length + " stock tables from " + folder
                + (restored == 0 ? " (restored=0 — name tables may still be missing)" : ""));
            return restored;
        }

        private static MYP.MFTEntry FindCompressedDonor(MYP myp)
        {
            // Picks an existing entry to lend its header to a newly inserted table: the desc entry
            // first, then each name key, then AP/CD. Entries at Offset 0 are passed over. Null
            // means no donor qualifies, and inserts of missing keys then fail.
            if (myp == null || myp.Enteries == null)
                return null;
            if (myp.Enteries.ContainsKey(EnglishDescHash))
            {
                MYP.MFTEntry e = myp.Enteries[EnglishDescHash];
                if (e.Offset > 0)
                    return e;
            }
            foreach (long eh in KnownNameHashes)
            {
                if (!myp.Enteries.ContainsKey(eh))
                    continue;
                MYP.MFTEntry e = myp.Enteries[eh];
                if (e.Offset > 0)
                    return e;
            }
            if (myp.Enteries.ContainsKey(ApCdHash))
            {
                MYP.MFTEntry e = myp.Enteries[ApCdHash];
                if (e.Offset > 0)
                    return e;
            }
            return null;
        }

        private static bool InsertOrUpdateTable(MYP myp, long hash, byte[] data, MYP.MFTEntry donor, string source)
        {
            // Existing keys are replaced through UpdateFile. Missing keys need a donor and go
            // through WriteCompressedAssetWithDonorHeader. Data under 40 bytes returns false
            // without touching the archive.
            if (myp == null || data == null || data.Length < 40)
                return false;
            if (myp.Enteries.ContainsKey(hash))
            {
                myp.UpdateFile(hash, data);
                LogInfo("restored stock table hash 0x" + hash.ToString("X16") + " bytes=" + data.Length + " from " + source);
                return true;
            }
            if (donor == null)
            {
                LogInfo("FAILED cannot insert missing hash 0x" + hash.ToString("X16")
                    + " — no compressed donor entry in data.myp (need abilitydesc or AP/CD table)");
                return false;
            }
            if (!myp.WriteCompressedAssetWithDonorHeader(hash, data, donor))
            {
                LogInfo("FAILED insert missing hash 0x" + hash.ToString("X16") + " via donor 0x" + donor.Hash.ToString("X16"));
                return false;
            }
            LogInfo("inserted missing stock table hash 0x" + hash.ToString("X16") + " bytes=" + data.Length + " from " + source);
            return true;
        }

        private static int TryRestoreFromBakLobby(MYP myp, string gameRoot = null)
        {
            // Opens the backup read-only and copies each key that NeedsStockTableRestore flags and
            // the backup holds. Any exception is logged and the method returns 0, even if some
            // keys were already written before the failure.
            try
            {
                string root = gameRoot ?? GameInstall.GameRootFromLauncher();
                if (string.IsNullOrEmpty(root))
                    return 0;
                string backup = Path.Combine(root, "data.myp.bak-lobby");
                if (!File.Exists(backup))
                {
                    LogInfo("name repair: data.myp.bak-lobby not found at " + backup);
                    return 0;
                }
                using (FileStream fs = File.Open(backup, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    MYP src = new MYP(MythicPackage.DATA, fs);
                    // The donor is an entry of the live archive, the one that receives any insert,
                    // not of the backup.
                    MYP.MFTEntry donor = FindCompressedDonor(myp);
                    int restored = 0;
                    foreach (long hash in RestoreHashes)
                    {
                        if (!NeedsStockTableRestore(myp, hash) || !src.Enteries.ContainsKey(hash))
                            continue;
                        byte[] data = src.ReadFile(src.Enteries[hash]);
                        if (data != null && data.Length >= 40
                            && InsertOrUpdateTable(myp, hash, data, donor, "data.myp.bak-lobby"))
                            restored++;
                    }
                    if (restored > 0)
                        LogInfo("name repair restored " + restored + "/" + RestoreHashes.Length + " stock tables from data.myp.bak-lobby");
                    return restored;
                }
            }
            catch (Exception e)
            {
                LogInfo("bak-lobby restore skipped: " + e.Message);
            }
            return 0;
        }

        private static string FindRepairFolder()
        {
            // Uses RepairFolder when it is set and the folder exists. Otherwise it returns
            // aura-repair next to the executing assembly, or under the AppDomain base directory
            // when the assembly location is empty or throws. The returned path may not exist.
            if (!string.IsNullOrEmpty(RepairFolder) && Directory.Exists(RepairFolder))
                return RepairFolder;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                string asmLoc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(asmLoc))
                    baseDir = Path.GetDirectoryName(asmLoc) ?? baseDir;
            }
            catch { }
            return Path.Combine(baseDir ?? "", "aura-repair");
        }

        public static string RepairFolderPath()
        {
            return FindRepairFolder();
        }

        /// <summary>True when the aura-repair folder holds every stock table bin, or a bak-lobby fallback exists.</summary>
        public static bool TryValidateAuraRepairPack(string gameRoot, out string reason, out int binCount)
        {
            // Passes when every RestoreHashes bin is present, or when none is present but a backup
            // exists. With 11 keys: 11/11 passes, 0/11 with a backup passes, and 7/11 fails even
            // with a backup.
            reason = null;
            binCount = 0;
            string folder = FindRepairFolder();
            bool hasBackup = HasStockBackup(gameRoot);
            if (Directory.Exists(folder))
            {
                foreach (long hash in RestoreHashes)
                {
                    if (File.Exists(Path.Combine(folder, hash.ToString("X16") + ".bin")))
                        binCount++;
                }
            }

            if (binCount >= RestoreHashes.Length)
                return true;

            if (hasBackup && binCount == 0)
            {
                LogInfo("aura-repair missing (" + binCount + "/" + RestoreHashes.Length + " at " + folder + ") — will try data.myp.bak-lobby restore only");
                return true;
            }

            reason = "aura-repair pack incomplete (" + binCount + "/" + RestoreHashes.Length + " bins at " + folder
                + ") — close WAR, run AlmeNia Launcher Update (port 8085), restart the launcher when prompted, "
                + "then Play again from " + (string.IsNullOrEmpty(gameRoot) ? "your game Launcher folder" : Path.Combine(gameRoot, "Launcher"));
            if (!hasBackup)
                reason += ". No data.myp.bak-lobby fallback found either.";
            return false;
        }

        private static void LogNameRepair(MYP myp)
        {
            // Log-only check of rows 8010, 8305 and EventTauntId, followed by a verdict. It
            // changes nothing and feeds no success flag.
            if (!myp.Enteries.ContainsKey(KnownNameHashes[0]))
            {
                LogInfo("FAILED English name table missing for repair check (hash 0x"
                    + KnownNameHashes[0].ToString("X16") + ") — close WAR, restore data.myp.bak-lobby over data.myp");
                return;
            }
            string names = Decode(myp.ReadFile(myp.Enteries[KnownNameHashes[0]]));
            string row8010 = PreviewNameRow(names, 8010);
            string row8305 = PreviewNameRow(names, 8305);
            string row1352 = PreviewNameRow(names, EventTauntId);
            bool gloryName = row8010.IndexOf("Compelling Glory", StringComparison.Ordinal) >= 0;
            bool voidName = row8305.IndexOf("Void Grip", StringComparison.Ordinal) >= 0;
            bool smashed = NameTableSmashed(names);
            LogInfo("name repair 8010=" + row8010);
            LogInfo("name repair 8305=" + row8305 + " voidGrip8305=" + voidName.ToString());
            LogInfo("name repair 1352=" + row1352 + " smash=" + smashed + " glory8010=" + gloryName);
            if (smashed)
            {
                LogInfo("FAILED name table still looks smashed (Path of Glory/Conquest/Vigilance or Core Ability used as ability names)");
                return;
            }
            if (gloryName && voidName)
            {
                LogInfo("name repair PASS: unique stock names restored; 8010=Compelling Glory 8305=Void Grip");
                return;
            }
            if (gloryName)
            {
                LogInfo("name repair OK: 8010 is Compelling Glory but 8305 Void Grip missing");
                return;
            }
            LogInfo("FAILED name repair: 8010/8305 custom aura names not present after patch");
        }

        private static string PreviewNameRow(string text, int id)
        {
            // Finds the first line starting with the id and a tab, strips every '^n' from the
            // value and cuts it to 60 characters. Example: '8010\tCompelling Glory^n' yields
            // 'Compelling Glory'. Returns '(missing)' when no line matches.
            string prefix = id.ToString() + "\t";
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (string line in lines)
            {
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    string v = line.Substring(prefix.Length).Replace("^n", "");
                    if (v.Length > 60)
                        v = v.Substring(0, 60);
                    return v;
                }
            }
            return "(missing)";
        }

        /// <summary>True when the name table uses Path/Core Ability labels as ability names.</summary>
        private static bool NameTableSmashed(string text)
        {
            // Null counts as smashed. The table is smashed when row 8010 reads as one of three
            // labels, or when at least two lines carry a Path name or at least two carry 'Core
            // Ability'. One 'Path of Glory' line alone is not enough; adding one 'Path of
            // Vigilance' line is.
            if (text == null)
                return true;
            int pathNames = 0;
            int corePa = 0;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (string line in lines)
            {
                int tab = line.IndexOf('\t');
                if (tab < 0)
                    continue;
                // '^n' markers are removed and whitespace trimmed before comparing, so a value of
                // 'Path of Glory^n' counts.
                string name = line.Substring(tab + 1).Replace("^n", "").Trim();
                if (name == "Path of Glory" || name == "Path of Conquest" || name == "Path of Vigilance")
                    pathNames++;
                if (name == "Core Ability")
                    corePa++;
            }
            string row8010 = PreviewNameRow(text, 8010);
            if (row8010 == "Path of Vigilance" || row8010 == "Path of Glory" || row8010 == "Core Ability")
                return true;
            return pathNames >= 2 || corePa >= 2;
        }

        private static bool Verify8010PostInject(MYP myp)
        {
            // Checks and logs names 8010 and 8305, the 8010 description, each custom aura object,
            // and the AP/CD rows of the tank ids. A missing table fails the result. The 8010 AP 0
            // and cooldown 4500 test is log-only, but 8010 still goes through the tank effect
            // check below.
            bool ok = true;
            if (myp.Enteries.ContainsKey(KnownNameHashes[0]))
            {
                string names = Decode(myp.ReadFile(myp.Enteries[KnownNameHashes[0]]));
                string row8010 = PreviewNameRow(names, 8010);
                bool glory = row8010.IndexOf("Compelling Glory", StringComparison.Ordinal) >= 0;
                LogInfo("verify 8010 name=" + row8010 + " ok=" + glory);
                if (!glory) ok = false;
                string row8305 = PreviewNameRow(names, 8305);
                bool voidOk = row8305.IndexOf("Void Grip", StringComparison.Ordinal) >= 0;
                LogInfo("verify 8305 name=" + row8305 + " ok=" + voidOk);
                if (!voidOk) ok = false;
            }
            else
            {
                LogInfo("verify 8010 name table missing");
                ok = false;
            }
            if (myp.Enteries.ContainsKey(EnglishDescHash))
            {
                string desc = Decode(myp.ReadFile(myp.Enteries[EnglishDescHash]));
                string raw = FindRowRaw(desc, 8010);
                // The 8010 description must mention Myrmidia and contain neither 'enrage' (in any
                // case) nor '{COM_'.
                bool descOk = raw != null
                    && raw.IndexOf("Myrmidia", StringComparison.Ordinal) >= 0
                    && raw.IndexOf("enrage", StringComparison.OrdinalIgnoreCase) < 0
                    && raw.IndexOf("{COM_", StringComparison.Ordinal) < 0;
                LogInfo("verify 8010 desc ok=" + descOk + " " + Preview8010(desc));
                if (!descOk) ok = false;
            }
            else
            {
                LogInfo("verify 8010 desc table missing");
                ok = false;
            }
            if (myp.Enteries.ContainsKey(AbilityObjectHash))
            {
                byte[] rawObj = myp.ReadFile(myp.Enteries[AbilityObjectHash]);
                foreach (int destId in AllCustomAuraIds)
                {
                    int expectIcon;
                    if (!TankAuraIconIds.TryGetValue(destId, out expectIcon))
                        continue;
                    int destOff;
                    int destStride;
                    if (!TryFindAbilityObjectOff(rawObj, destId, out destOff, out destStride))
                    {
                        LogInfo("verify " + destId + " ability object row missing");
                        ok = false;
                        continue;
                    }
                    // An object passes only with the stride, icon, cleared gates, career byte and
                    // absence of 175 that IsAuraObjectUsable requires.
                    bool usable = IsAuraObjectUsable(rawObj, destOff, destStride, destId, expectIcon);
                    LogInfo("verify " + destId + " obj " + DescribeUsability(rawObj, destOff, destStride)
                        + " icon=" + (rawObj[destOff + AbilityObjectIconOff] | (rawObj[destOff + AbilityObjectIconOff + 1] << 8))
                        + " ok=" + usable);
                    if (!usable)
                        ok = false;
                }
            }
            else
            {
                LogInfo("verify ability-object table missing");
                ok = false;
            }
            if (myp.Enteries.ContainsKey(ApCdHash))
            {
                byte[] apcd = myp.ReadFile(myp.Enteries[ApCdHash]);
                int cgRow;
                if (TryGetApCdIdOff(apcd, 8010, out cgRow))
                {
                    // cgRow is the id offset, so the row starts 36 bytes earlier. The cooldown is
                    // the int32 at the row start and the AP byte sits at id + 20.
                    int cgRowStart = cgRow - ApCdIdInRow;
                    int cgAp = apcd[cgRow + 20];
                    int cgCd = BitConverter.ToInt32(apcd, cgRowStart);
                    int cgEffectOff = cgRowStart + ApCdEffectInRow;
                    int cgEffect = apcd[cgEffectOff] | (apcd[cgEffectOff + 1] << 8);
                    // Expected values are AP 0, cooldown 4500 and effect 1430. A mismatch is only
                    // logged.
                    bool cgOk = cgAp == 0 && cgCd == 4500 && cgEffect == MyrmidiaFuryEffectId;
                    LogInfo("verify 8010 AP/CD AP=" + cgAp + " CDms=" + cgCd + " effect=" + cgEffect
                        + " (want " + MyrmidiaFuryEffectId + " → csv Icon " + CompellingGloryCsvIconId
                        + " → abi_em_compellingglory) ok=" + cgOk);
                    if (!cgOk)
                        LogInfo("verify 8010 AP/CD mismatch — not blocking Play");
                }
                else
                    LogInfo("verify 8010 AP/CD row missing — not blocking Play");

                // Only the six TankAuraIds rows are checked here; healer and DPS AP/CD rows are
                // not part of this verification.
                foreach (int destId in TankAuraIds)
                {
                    int wantEffectVerify;
                    if (!TankAuraEffectIds.TryGetValue(destId, out wantEffectVerify))
                        continue;
                    int idOff;
                    if (!TryGetApCdIdOff(apcd, destId, out idOff))
                    {
                        LogInfo("verify " + destId + " AP/CD missing ok=false (book needs AP/CD card row)");
                        ok = false;
                        continue;
                    }
                    int rowStart = idOff - ApCdIdInRow;
                    int effectOff = rowStart + ApCdEffectInRow;
                    int effect = apcd[effectOff] | (apcd[effectOff + 1] << 8);
                    int apTier = apcd[idOff + 20];
                    // Passes when the AP byte is 0 and the effect equals the mapped effect id,
                    // which differs from 1405 for every tank id.
                    bool auraOk = (apTier == 0 && effect == wantEffectVerify && effect != StandStrongEffectId);
                    LogInfo("verify " + destId + " AP/CD AP=" + apTier + " effect=" + effect
                        + " (want " + wantEffectVerify + ", not " + StandStrongEffectId + ") ok=" + auraOk);
                    if (!auraOk)
                    {
                        LogInfo("verify " + destId + " AP/CD mismatch ok=false");
                        ok = false;
                    }
                }
            }
            else
            {
                LogInfo("verify AP/CD table missing ok=false");
                ok = false;
            }
            LogInfo("verify tank auras overall=" + (ok ? "PASS" : "FAIL"));
            return ok;
        }

        private static bool PatchAbilityObjects(MYP myp)
        {
            // Rewrites the object table in one byte buffer. 8010 is rebuilt from the 8006 record
            // with icon 20 and cleared gates; two gap slots are inserted; each other custom aura
            // is copied from the new 8010 bytes, or inserted when absent; 8010's gates are copied
            // onto all of them. The buffer is written at most once. Offsets are re-found by
            // scanning after changes because inserts and compactions move later rows.
            if (!myp.Enteries.ContainsKey(AbilityObjectHash))
            {
                LogInfo("FAILED ability-object hash 0x" + AbilityObjectHash.ToString("X16") + " not in data.myp");
                return false;
            }
            byte[] raw = myp.ReadFile(myp.Enteries[AbilityObjectHash]);
            // Needs at least one full record plus 4 bytes, the same floor TryFindAbilityObjectOff
            // uses.
            if (raw == null || raw.Length < AbilityObjectStride + 4)
            {
                LogInfo("FAILED ability-object table empty hash 0x" + AbilityObjectHash.ToString("X16"));
                return false;
            }
            int templateOff;
            int templateStride;
            // The template record must be at least 133 bytes; its stride is inferred from the id
            // that follows, see TryFindAbilityObjectOff.
            if (!TryFindAbilityObjectOff(raw, SelfToggleTemplateId, out templateOff, out templateStride)
                || templateStride < AbilityObjectStride)
            {
                LogInfo("FAILED ability object template " + SelfToggleTemplateId + " missing/short");
                return false;
            }
            int cgOff;
            int cgStride;
            // 8010 must already be in the table; unlike the other auras it is never inserted.
            if (!TryFindAbilityObjectOff(raw, 8010, out cgOff, out cgStride))
            {
                LogInfo("FAILED ability object 8010 not in 0x" + AbilityObjectHash.ToString("X16"));
                return false;
            }

            // The clone is built before any compaction, while templateOff still points at the
            // template bytes.
            byte[] cgClone = BuildAuraObjectClone(raw, templateOff, 8010, KotbsAuraIconId);
            int wideCopiesRemoved = 0;
            // A wide 8010 record is replaced by a 133-byte one and the buffer shrinks. With stride
            // 166, for example, 33 bytes are removed and every later row moves 33 bytes earlier.
            if (cgStride > AbilityObjectStride)
            {
                raw = CompactAbilityObjectRow(raw, cgOff, cgStride, cgClone);
                wideCopiesRemoved++;
            }
            else
                Buffer.BlockCopy(cgClone, 0, raw, cgOff, AbilityObjectStride);
            // Gates are cleared again, and the career byte at +125 is painted (11 for 8010) with
            // +124 zeroed.
            ClearAbilityObjectUsability(raw, cgOff, AbilityObjectStride);
            PaintAbilityObjectCareer(raw, cgOff, AbilityObjectStride, 8010);
            LogInfo("ability object 8010 <- template " + SelfToggleTemplateId
                + " SS-clone133 stride " + AbilityObjectStride
                + " career " + ReadCareerPackage(raw, cgOff, AbilityObjectStride) + " @+" + AbilityObjectCareerOff133
                + " icon->" + KotbsAuraIconId + " " + DescribeUsability(raw, cgOff, AbilityObjectStride)
                + " hash 0x" + AbilityObjectHash.ToString("X16"));

            // Inserts 9227 between 9226 and 9228, and 8305 between 8304 and 8306, as copies of the
            // record at cgOff, but only when the previous id's record is directly followed by the
            // next one. Both calls use the cgOff found before either insert.
            EnsureGapAbilityObjectSlot(ref raw, cgOff, 9226, 9227, 9228);
            EnsureGapAbilityObjectSlot(ref raw, cgOff, 8304, 8305, 8306);

            List<int> tryOrder = new List<int>();
            foreach (int destId in AllCustomAuraIds)
            {
                if (destId != 8010)
                    tryOrder.Add(destId);
            }
            // Ids whose records exist run first, highest offset first; missing ids run last in
            // ascending id order. Example: ids found at offsets 900 and 400 run 900 then 400, then
            // any missing ones.
            tryOrder.Sort((a, b) =>
            {
                int offA, offB, sa, sb;
                bool hasA = TryFindAbilityObjectOff(raw, a, out offA, out sa);
                bool hasB = TryFindAbilityObjectOff(raw, b, out offB, out sb);
                if (!hasA && !hasB)
                    return a.CompareTo(b);
                if (!hasA)
                    return 1;
                if (!hasB)
                    return -1;
                return offB.CompareTo(offA);
            });
            // Starts at 1 to count 8010, already rebuilt above.
            int patched = 1;
            int usableOk = 0;
            if (IsAuraObjectUsable(raw, cgOff, AbilityObjectStride, 8010, KotbsAuraIconId)) usableOk++;
            foreach (int destId in tryOrder)
            {
                int iconId;
                if (!TankAuraIconIds.TryGetValue(destId, out iconId))
                    continue;
                // 8010 is found again on each pass because earlier inserts and compactions may
                // have moved it.
                if (!TryFindAbilityObjectOff(raw, 8010, out cgOff, out cgStride) || cgStride < AbilityObjectStride)
                {
                    LogInfo("FAILED ability object 8010 lost mid-patch");
                    break;
                }
                int destOff;
                int defaultStride;
                if (!TryFindAbilityObjectOff(raw, destId, out destOff, out defaultStride))
                {
                    // A missing aura record is inserted as a copy of 8010 with the new id, cleared
                    // gates and its career byte, next to the nearest id that can be found.
                    byte[] insertClone = new byte[AbilityObjectStride];
                    Buffer.BlockCopy(raw, cgOff, insertClone, 0, AbilityObjectStride);
                    insertClone[0] = (byte)(destId & 0xff);
                    insertClone[1] = (byte)((destId >> 8) & 0xff);
                    ClearAbilityObjectUsability(insertClone, 0, AbilityObjectStride);
                    PaintAbilityObjectCareer(insertClone, 0, AbilityObjectStride, destId);
                    if (!TryInsertAbilityObjectRow(ref raw, destId, insertClone))
                    {
                        LogInfo("FAILED ability object " + destId + " not in 0x" + AbilityObjectHash.ToString("X16") + " and insert failed");
                        continue;
                    }
                    if (!TryFindAbilityObjectOff(raw, destId, out destOff, out defaultStride))
                    {
                        LogInfo("FAILED ability object " + destId + " not findable after insert");
                        continue;
                    }
                    // Refreshes cgOff, since the insert may have landed before 8010.
                    TryFindAbilityObjectOff(raw, 8010, out cgOff, out cgStride);
                    LogInfo("ability object INSERT " + destId + " stride133 between neighbors career "
                        + ReadCareerPackage(raw, destOff, defaultStride) + " @+" + AbilityObjectCareerOff133);
                }

                // Each aura, inserted or existing, is then overwritten with 8010's 133 bytes plus
                // its own id and career byte, so its icon and gates match 8010's exactly.
                byte[] clone133 = new byte[AbilityObjectStride];
                Buffer.BlockCopy(raw, cgOff, clone133, 0, AbilityObjectStride);
                clone133[0] = (byte)(destId & 0xff);
                clone133[1] = (byte)((destId >> 8) & 0xff);
                byte career133 = PaintAbilityObjectCareer(clone133, 0, AbilityObjectStride, destId);

                int beforeStride = defaultStride;
                // A wide destination record is shrunk to 133 bytes, shortening the buffer by the
                // difference.
                if (defaultStride > AbilityObjectStride)
                {
                    raw = CompactAbilityObjectRow(raw, destOff, defaultStride, clone133);
                    wideCopiesRemoved++;
                    defaultStride = AbilityObjectStride;
                }
                else
                    Buffer.BlockCopy(clone133, 0, raw, destOff, AbilityObjectStride);
                LogInfo("ability object " + destId + " <- CG 8010 byte-copy"
                    + (beforeStride > AbilityObjectStride ? " shrink " + beforeStride + "->" + AbilityObjectStride : " stride " + defaultStride)
                    + " career " + career133 + " @+" + AbilityObjectCareerOff133
                    + " iconKept=" + (raw[destOff + AbilityObjectIconOff] | (raw[destOff + AbilityObjectIconOff + 1] << 8))
                    + " " + DescribeUsability(raw, destOff, AbilityObjectStride)
                    + " hash 0x" + AbilityObjectHash.ToString("X16"));

                if (IsAuraObjectUsable(raw, destOff, AbilityObjectStride, destId, iconId))
                    usableOk++;
                patched++;
            }
            // Final pass that copies 8010's gate bytes onto each other aura found, whatever the
            // per-id step left.
            ApplyCgUsabilityGatesToAllTankAuras(raw);
            // Recounted from scratch over all custom ids after the gate copy, so the counts from
            // earlier loops are discarded.
            usableOk = 0;
            foreach (int destId in AllCustomAuraIds)
            {
                int iconId;
                int off, stride;
                if (TankAuraIconIds.TryGetValue(destId, out iconId)
                    && TryFindAbilityObjectOff(raw, destId, out off, out stride)
                    && IsAuraObjectUsable(raw, off, stride, destId, iconId)) usableOk++;
            }
            // Full success needs 23 patched records (8010 plus 22 others) and 23 usable records.
            bool objAllOk = patched == AllCustomAuraIds.Length && usableOk == AllCustomAuraIds.Length;
            // Written only when at least one record is usable. With zero usable records nothing is
            // written and false is returned.
            if (usableOk > 0)
            {
                // Compared with the table as currently stored, so an unchanged buffer skips
                // UpdateFile.
                if (!BytesEqual(myp.ReadFile(myp.Enteries[AbilityObjectHash]), raw))
                    myp.UpdateFile(AbilityObjectHash, raw);
                else
                    LogInfo("ability objects unchanged — skip write hash 0x" + AbilityObjectHash.ToString("X16"));
            }
            if (wideCopiesRemoved > 0)
                LogInfo("ability-object table compacted long-slots=" + wideCopiesRemoved + " bytes=" + raw.Length);
            if (!objAllOk)
            {
                LogInfo((usableOk > 0 ? "PARTIAL" : "FAILED") + " ability-object patch count " + patched + "/" + AllCustomAuraIds.Length + " usableOk=" + usableOk);
                // A partial result still returns true, as long as 8010 itself is usable, so some
                // auras can fail without failing the object step.
                return usableOk > 0 && IsAuraObjectUsableAfterPatch(raw, 8010, KotbsAuraIconId);
            }
            return true;
        }

        /// <summary>Clones ability object and AP/CD row 539 over 1361.</summary>
        private static bool PatchShieldSweepAbility(MYP myp)
        {
            // When 1361 is absent, a 133-byte slot is inserted next to a neighbour id. Then 539's
            // record is written over 1361 with +125 set to 1 and +124 set to 0, and the object
            // table is saved. The AP/CD part runs only when both rows exist; otherwise it is
            // skipped silently and true is still returned.
            if (!myp.Enteries.ContainsKey(AbilityObjectHash))
            {
                LogInfo("Shield Sweep: ability-object hash missing");
                return false;
            }
            byte[] raw = myp.ReadFile(myp.Enteries[AbilityObjectHash]);
            if (raw == null || raw.Length < AbilityObjectStride + 4)
            {
                LogInfo("Shield Sweep: ability-object table empty");
                return false;
            }
            int donorOff;
            int donorStride;
            if (!TryFindAbilityObjectOff(raw, ShieldSweepDonorId, out donorOff, out donorStride)
                || donorStride < AbilityObjectStride)
            {
                LogInfo("Shield Sweep: donor object " + ShieldSweepDonorId + " missing/short");
                return false;
            }
            int destOff;
            int destStride;
            if (!TryFindAbilityObjectOff(raw, ShieldSweepDestId, out destOff, out destStride))
            {
                byte[] insertClone = new byte[AbilityObjectStride];
                Buffer.BlockCopy(raw, donorOff, insertClone, 0, AbilityObjectStride);
                insertClone[0] = (byte)(ShieldSweepDestId & 0xff);
                insertClone[1] = (byte)((ShieldSweepDestId >> 8) & 0xff);
                if (!TryInsertAbilityObjectRow(ref raw, ShieldSweepDestId, insertClone))
                {
                    LogInfo("Shield Sweep: insert object " + ShieldSweepDestId + " failed");
                    return false;
                }
                if (!TryFindAbilityObjectOff(raw, ShieldSweepDestId, out destOff, out destStride))
                {
                    LogInfo("Shield Sweep: object " + ShieldSweepDestId + " not findable after insert");
                    return false;
                }
            }
            byte[] clone133 = new byte[AbilityObjectStride];
            Buffer.BlockCopy(raw, donorOff, clone133, 0, AbilityObjectStride);
            clone133[0] = (byte)(ShieldSweepDestId & 0xff);
            clone133[1] = (byte)((ShieldSweepDestId >> 8) & 0xff);
            clone133[AbilityObjectCareerOff133] = ShieldSweepCareerPackage;
            // Byte +124 is zeroed alongside the career byte, as PaintAbilityObjectCareer also
            // does.
            clone133[124] = 0;
            if (destStride > AbilityObjectStride)
                raw = CompactAbilityObjectRow(raw, destOff, destStride, clone133);
            else
                Buffer.BlockCopy(clone133, 0, raw, destOff, AbilityObjectStride);
            myp.UpdateFile(AbilityObjectHash, raw);
            LogInfo("Shield Sweep object " + ShieldSweepDestId + " <- " + ShieldSweepDonorId
                + " career=" + ShieldSweepCareerPackage + " @+" + AbilityObjectCareerOff133
                + " " + DescribeUsability(raw, destOff, AbilityObjectStride));

            if (myp.Enteries.ContainsKey(ApCdHash))
            {
                byte[] apcdClone = myp.ReadFile(myp.Enteries[ApCdHash]);
                int donorRow;
                int destRow;
                if (apcdClone != null && apcdClone.Length >= ApCdRowBytes
                    && TryGetApCdIdOff(apcdClone, ShieldSweepDonorId, out donorRow)
                    && TryGetApCdIdOff(apcdClone, ShieldSweepDestId, out destRow))
                {
                    int donorRowStart = donorRow - ApCdIdInRow;
                    int destRowStart = destRow - ApCdIdInRow;
                    Buffer.BlockCopy(apcdClone, donorRowStart, apcdClone, destRowStart, ApCdRowBytes);
                    // The BlockCopy overwrote the id with 539's, so the destination id is written
                    // back at row byte 36.
                    apcdClone[destRowStart + ApCdIdInRow] = (byte)(ShieldSweepDestId & 0xff);
                    apcdClone[destRowStart + ApCdIdInRow + 1] = (byte)((ShieldSweepDestId >> 8) & 0xff);
                    myp.UpdateFile(ApCdHash, apcdClone);
                    LogInfo("Shield Sweep AP/CD row " + ShieldSweepDestId + " <- " + ShieldSweepDonorId);
                }
            }
            return true;
        }

        private static byte[] BuildAuraObjectClone(byte[] raw, int srcOff, int destId, int iconId)
        {
            // One full 133B client body (no aura usability gates).
            byte[] clone = new byte[AbilityObjectStride];
            Buffer.BlockCopy(raw, srcOff, clone, 0, AbilityObjectStride);
            clone[0] = (byte)(destId & 0xff);
            clone[1] = (byte)((destId >> 8) & 0xff);
            clone[AbilityObjectIconOff] = (byte)(iconId & 0xff);
            clone[AbilityObjectIconOff + 1] = (byte)((iconId >> 8) & 0xff);
            ClearAbilityObjectUsability(clone, 0, AbilityObjectStride);
            PaintDestIcon(clone, 0, AbilityObjectStride, destId, iconId);
            return clone;
        }

        /// <summary>Shrink stride≥166 rows to a 133-byte clone.</summary>
        private static byte[] CompactAbilityObjectRow(byte[] raw, int destOff, int destStride, byte[] new133)
        {
            // When the old record is wider than 133 bytes, returns a new shorter buffer: the bytes
            // before destOff, then new133, then everything after the old record. Example: a
            // 1000-byte table with a 166-byte record at 200 becomes 967 bytes, and the tail that
            // began at 366 now begins at 333. A wrong-length new133 returns raw unchanged.
            if (raw == null || new133 == null || new133.Length != AbilityObjectStride)
                return raw;
            if (destStride <= AbilityObjectStride)
            {
                // Strides of 133 or less are overwritten in place, and the same array is returned.
                Buffer.BlockCopy(new133, 0, raw, destOff, AbilityObjectStride);
                return raw;
            }
            int removed = destStride - AbilityObjectStride;
            byte[] outBuf = new byte[raw.Length - removed];
            Buffer.BlockCopy(raw, 0, outBuf, 0, destOff);
            Buffer.BlockCopy(new133, 0, outBuf, destOff, AbilityObjectStride);
            int srcResume = destOff + destStride;
            int tail = raw.Length - srcResume;
            if (tail > 0)
                Buffer.BlockCopy(raw, srcResume, outBuf, destOff + AbilityObjectStride, tail);
            return outBuf;
        }

        /// <summary>Clear usability gates only; the +125 career package byte is left as is.</summary>
        private static void ClearAbilityObjectUsability(byte[] raw, int destOff, int destStride)
        {
            // Zeroes the flags byte at +2, the three u16 gates, and single bytes +48, +49 (spec),
            // +50 and +51, each only when it lies within destStride. The +2 write has no stride or
            // length check, so destOff must point at a real record.
            if (raw == null || destOff < 0 || destStride <= 0)
                return;
            raw[destOff + AbilityObjectFlagsOff] = 0;
            ZeroU16(raw, destOff, destStride, AbilityObjectMinRankKotbsOff);
            ZeroU16(raw, destOff, destStride, AbilityObjectMinRankAaOff);
            ZeroU16(raw, destOff, destStride, AbilityObjectMinRankAltOff);
            if (48 < destStride)
                raw[destOff + 48] = 0;
            if (AbilityObjectSpecOff < destStride)
                raw[destOff + AbilityObjectSpecOff] = 0;
            if (50 < destStride && destOff + 50 < raw.Length)
                raw[destOff + 50] = 0;
            if (51 < destStride && destOff + 51 < raw.Length)
                raw[destOff + 51] = 0;
        }

        private static void ZeroU16(byte[] raw, int destOff, int destStride, int fieldOff)
        {
            // Skips a field that would reach past either the record's stride or the buffer.
            if (fieldOff + 1 >= destStride)
                return;
            if (destOff + fieldOff + 1 >= raw.Length)
                return;
            raw[destOff + fieldOff] = 0;
            raw[destOff + fieldOff + 1] = 0;
        }

        private static ushort ReadU16(byte[] raw, int destOff, int destStride, int fieldOff)
        {
            // Out-of-range fields read as 0, which IsAuraObjectUsable treats as cleared.
            if (fieldOff + 1 >= destStride || destOff + fieldOff + 1 >= raw.Length)
                return 0;
            return (ushort)(raw[destOff + fieldOff] | (raw[destOff + fieldOff + 1] << 8));
        }

        /// <summary>Copies the usability gate bytes of the 8010 object onto every other custom aura object.</summary>
        private static void ApplyCgUsabilityGatesToAllTankAuras(byte[] raw)
        {
            // 8010's gates are cleared first, so the bytes copied to each aura are zeros. The net
            // effect is zeroed gates on each custom aura found; ids not found in the table are
            // skipped.
            int cgOff;
            int cgStride;
            if (!TryFindAbilityObjectOff(raw, 8010, out cgOff, out cgStride) || cgStride < AbilityObjectStride)
            {
                LogInfo("CG gate copy skipped - 8010 object missing");
                return;
            }
            ClearAbilityObjectUsability(raw, cgOff, cgStride);
            int[] gateOffsets =
            {
                AbilityObjectFlagsOff,
                AbilityObjectMinRankKotbsOff, AbilityObjectMinRankKotbsOff + 1,
                AbilityObjectMinRankAaOff, AbilityObjectMinRankAaOff + 1,
                AbilityObjectMinRankAltOff, AbilityObjectMinRankAltOff + 1,
                48, AbilityObjectSpecOff, 50, 51
            };
            foreach (int destId in AllCustomAuraIds)
            {
                int destOff;
                int destStride;
                if (destId == 8010 || !TryFindAbilityObjectOff(raw, destId, out destOff, out destStride))
                    continue;
                ClearAbilityObjectUsability(raw, destOff, destStride);
                foreach (int field in gateOffsets)
                {
                    if (field < destStride && field < cgStride && destOff + field < raw.Length && cgOff + field < raw.Length)
                        raw[destOff + field] = raw[cgOff + field];
                }
                LogInfo("CG level-gate copy 8010 -> " + destId + " " + DescribeUsability(raw, destOff, destStride));
            }
        }

        private static int CareerPackageOffsetForStride(int destStride)
        {
            // Returns +125 whatever the stride; the parameter does not change the result.
            return AbilityObjectCareerOff133;
        }

        private static byte ReadCareerPackage(byte[] raw, int destOff, int destStride)
        {
            // Returns 0 when +125 lies beyond the stride or the buffer. 0 is also a real package
            // value: 9227 maps to 0.
            int off = CareerPackageOffsetForStride(destStride);
            if (off < destStride && destOff + off < raw.Length)
                return raw[destOff + off];
            return 0;
        }

        private static byte PaintAbilityObjectCareer(byte[] raw, int destOff, int destStride, int destId)
        {
            // For ids in TankAuraCareerPackage, writes the mapped byte at +125 and zeroes +124;
            // 1697, for example, gets 5. Other ids are left untouched and their current byte is
            // returned.
            byte package;
            if (!TankAuraCareerPackage.TryGetValue(destId, out package))
                return ReadCareerPackage(raw, destOff, destStride);
            int off = AbilityObjectCareerOff133;
            if (off < destStride && destOff + off < raw.Length)
            {
                raw[destOff + off] = package;
                if (off > 0 && off - 1 < destStride && destOff + off - 1 >= 0)
                    raw[destOff + off - 1] = 0;
            }
            return package;
        }

        private static string DescribeUsability(byte[] raw, int destOff, int destStride)
        {
            // Log text only. minK shows just the low byte of its u16 field, and the flags, minK
            // and spec reads have no range check, so destOff must be a valid record start.
            byte minAa = AbilityObjectMinRankAaOff < destStride && destOff + AbilityObjectMinRankAaOff < raw.Length
                ? raw[destOff + AbilityObjectMinRankAaOff] : (byte)0;
            byte minAlt = AbilityObjectMinRankAltOff < destStride && destOff + AbilityObjectMinRankAltOff < raw.Length
                ? raw[destOff + AbilityObjectMinRankAltOff] : (byte)0;
            int careerOff = CareerPackageOffsetForStride(destStride);
            byte career = ReadCareerPackage(raw, destOff, destStride);
            byte b125 = AbilityObjectCareerOff133 < destStride && destOff + AbilityObjectCareerOff133 < raw.Length
                ? raw[destOff + AbilityObjectCareerOff133] : (byte)0;
            return "usable{flags=" + raw[destOff + AbilityObjectFlagsOff]
                + " minK=" + raw[destOff + AbilityObjectMinRankKotbsOff]
                + " minAa=" + minAa
                + " minAlt=" + minAlt
                + " spec=" + raw[destOff + AbilityObjectSpecOff]
                + " careerOff=" + careerOff
                + " career=" + career
                + " b125=" + b125 + "}";
        }

        private static bool IsAuraObjectUsable(byte[] raw, int destOff, int destStride, int destId, int iconId)
        {
            // For custom auras the record must be exactly 133 bytes wide and show iconId at +45.
            // The flags byte, the three u16 gates and the spec byte must be zero, the mapped
            // career byte must be present, and no u16 175 may appear anywhere in the record. A
            // record whose +45 reads 175 fails both the icon test and the 175 test.
            if (raw == null || destOff < 0)
                return false;
            if (TankAuraCareerPackage.ContainsKey(destId) && destStride != AbilityObjectStride)
                return false;
            int icon = raw[destOff + AbilityObjectIconOff] | (raw[destOff + AbilityObjectIconOff + 1] << 8);
            if (icon != iconId || raw[destOff + AbilityObjectFlagsOff] != 0)
                return false;
            if (ReadU16(raw, destOff, destStride, AbilityObjectMinRankKotbsOff) != 0)
                return false;
            if (ReadU16(raw, destOff, destStride, AbilityObjectMinRankAaOff) != 0)
                return false;
            if (ReadU16(raw, destOff, destStride, AbilityObjectMinRankAltOff) != 0)
                return false;
            if (raw[destOff + AbilityObjectSpecOff] != 0)
                return false;
            byte package;
            if (TankAuraCareerPackage.TryGetValue(destId, out package) && ReadCareerPackage(raw, destOff, destStride) != package)
                return false;
            if (CountU16(raw, destOff, destStride, StandStrongIconId) != 0)
                return false;
            return true;
        }

        private static bool IsAuraObjectUsableAfterPatch(byte[] raw, int destId, int iconId)
        {
            // Finds the record by id in the given buffer, then applies the full usability test at
            // the stride found.
            int off;
            int stride;
            if (!TryFindAbilityObjectOff(raw, destId, out off, out stride))
                return false;
            return IsAuraObjectUsable(raw, off, stride, destId, iconId);
        }

        private static int PaintDestIcon(byte[] raw, int destOff, int copyLen, int destId, int iconId)
        {
            // Sets +45 to iconId, then replaces each listed value, including stock icons, 8010 and
            // the retired taunt ids, wherever it appears from +2 on. The return value is the
            // number of replacements.
            raw[destOff + AbilityObjectIconOff] = (byte)(iconId & 0xff);
            raw[destOff + AbilityObjectIconOff + 1] = (byte)((iconId >> 8) & 0xff);
            return PaintU16(raw, destOff, copyLen, StandStrongIconId, iconId)
                + PaintU16(raw, destOff, copyLen, 3785, iconId)
                + PaintU16(raw, destOff, copyLen, KotbsAuraIconId, iconId)
                + PaintU16(raw, destOff, copyLen, LegacyCustomIconId, iconId)
                + PaintU16(raw, destOff, copyLen, 4580, iconId)
                + PaintU16(raw, destOff, copyLen, StockTauntIconId, iconId)
                + PaintU16(raw, destOff, copyLen, 8010, iconId)
                + PaintU16(raw, destOff, copyLen, 1360, iconId)
                + PaintU16(raw, destOff, copyLen, 1671, iconId)
                + PaintU16(raw, destOff, copyLen, 8322, iconId)
                + PaintU16(raw, destOff, copyLen, 9005, iconId)
                + PaintU16(raw, destOff, copyLen, 9322, iconId);
        }

        private static int PaintU16(byte[] raw, int destOff, int copyLen, int from, int to)
        {
            // Scans every byte position from offset 2 and replaces each little-endian from with
            // to, skipping past a replaced pair so overlapping matches are not painted twice.
            // Example: from 175 to 20 turns bytes AF 00 into 14 00. Matching ignores field
            // boundaries, so any adjacent byte pair equal to from is replaced.
            int painted = 0;
            if (raw == null || from == to || from <= 0 || to <= 0)
                return 0;
            byte fromLo = (byte)(from & 0xff);
            byte fromHi = (byte)((from >> 8) & 0xff);
            byte toLo = (byte)(to & 0xff);
            byte toHi = (byte)((to >> 8) & 0xff);
            for (int i = 2; i + 1 < copyLen; i++)
            {
                if (raw[destOff + i] == fromLo && raw[destOff + i + 1] == fromHi)
                {
                    raw[destOff + i] = toLo;
                    raw[destOff + i + 1] = toHi;
                    painted++;
                    i++;
                }
            }
            return painted;
        }

        private static bool TryFindAbilityObjectOff(byte[] raw, int id, out int off, out int stride)
        {
            // Scans every byte offset for the id's little-endian pair and accepts the first hit
            // whose record, at one of five strides, is followed by an id 1 to 8 higher; that
            // stride is returned. Example: 8010 at offset 500 with 8011 at 633 gives stride 133;
            // with 8011 at 666 instead, stride 166. Otherwise it falls back to the id occurring
            // exactly once in the buffer, with stride 133.
            off = -1;
            stride = AbilityObjectStride;
            if (raw == null || raw.Length < AbilityObjectStride + 4)
                return false;
            byte lo = (byte)(id & 0xff);
            byte hi = (byte)((id >> 8) & 0xff);
            int[] strides = { AbilityObjectStride, 166, 199, 232, 265 };
            for (int i = 0; i + 3 < raw.Length; i++)
            {
                if (raw[i] != lo || raw[i + 1] != hi)
                    continue;
                foreach (int s in strides)
                {
                    int next = i + s;
                    if (next + 1 >= raw.Length)
                        continue;
                    int nextId = raw[next] | (raw[next + 1] << 8);
                    // Because of this window, a record followed by a gap of more than 8 ids can
                    // only be found through the unique-occurrence fallback.
                    if (nextId >= id + 1 && nextId <= id + 8)
                    {
                        off = i;
                        stride = s;
                        return true;
                    }
                }
            }
            return TryFindUniqueAbilityObjectOff(raw, id, out off);
        }

        private static bool TryFindUniqueAbilityObjectOff(byte[] raw, int id, out int off)
        {
            // Succeeds only when the byte pair occurs exactly once anywhere in the buffer, and
            // stops early at the second hit.
            off = -1;
            if (raw == null || raw.Length < 4)
                return false;
            byte lo = (byte)(id & 0xff);
            byte hi = (byte)((id >> 8) & 0xff);
            int hits = 0;
            int last = -1;
            for (int i = 0; i + 1 < raw.Length; i++)
            {
                if (raw[i] == lo && raw[i + 1] == hi)
                {
                    hits++;
                    last = i;
                    if (hits > 1)
                        return false;
                }
            }
            if (hits != 1)
                return false;
            off = last;
            return true;
        }

        private static string Preview8010(string text)
        {
            // Log text summarising the 8010 description: its first 90 characters plus the flags
            // the desc rules check.
            string row = FindRowRaw(text, 8010);
            if (row == null)
                return "(no 8010 row)";
            bool glory = row.IndexOf("Myrmidia", StringComparison.Ordinal) >= 0;
            bool stacks = row.IndexOf("Stacks alongside other auras", StringComparison.Ordinal) >= 0;
            bool enrage = row.IndexOf("enrage", StringComparison.OrdinalIgnoreCase) >= 0;
            bool com = row.IndexOf("{COM_", StringComparison.Ordinal) >= 0;
            string head = row.Length > 90 ? row.Substring(0, 90) : row;
            bool typePrefix = row.IndexOf("Type:", StringComparison.Ordinal) >= 0;
            return head + " glory=" + glory + " stacks=" + stacks + " enrage=" + enrage + " com=" + com + " typePrefix=" + typePrefix;
        }

        private static string FindRowRaw(string text, int id)
        {
            // Returns the whole first line starting with the id and a tab, id included, or null
            // when none matches.
            if (text == null)
                return null;
            string prefix = id.ToString() + "\t";
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                    return line;
            }
            return null;
        }

        private static string FirstChars(string s, int n)
        {
            // Log helper: '(missing)' for null or empty, otherwise at most n characters.
            if (string.IsNullOrEmpty(s))
                return "(missing)";
            if (s.Length > n)
                return s.Substring(0, n);
            return s;
        }

        private static bool PatchApCdRows(MYP myp)
        {
            // Copies one 194-byte template row (8006, or 8010 when 8006 is absent) over each
            // custom aura's row, inserting rows for missing ids. Each row then gets its own id and
            // mapped effect, and stray icon values are replaced. It returns false only when the
            // table is absent, empty, or 8006's effect no longer reads 1405; otherwise true, so
            // AP/CD problems do not stop play.
            if (!myp.Enteries.ContainsKey(ApCdHash))
            {
                LogInfo("FAILED AP/CD table hash 0x" + ApCdHash.ToString("X16") + " not in data.myp");
                return false;
            }
            byte[] apcd = myp.ReadFile(myp.Enteries[ApCdHash]);
            if (apcd == null || apcd.Length < ApCdRowBytes)
            {
                LogInfo("FAILED AP/CD table empty hash 0x" + ApCdHash.ToString("X16"));
                return false;
            }
            int templateId = SelfToggleTemplateId;
            int templateIdOff;
            if (!TryGetApCdIdOff(apcd, SelfToggleTemplateId, out templateIdOff))
            {
                if (TryGetApCdIdOff(apcd, 8010, out templateIdOff))
                {
                    templateId = 8010;
                    LogInfo("AP/CD template fallback: clone working 8010 (8006 not found)");
                }
                else
                {
                    // With neither template row present, the step reports success without changing
                    // anything.
                    LogInfo("WARN AP/CD 8006 and 8010 missing in table 0x" + ApCdHash.ToString("X16") + " — skip clone, Play continues");
                    return true;
                }
            }
            int templateRow = templateIdOff - ApCdIdInRow;
            // The template bytes are copied out once, before the loop, so later overwrites and
            // inserts in apcd (including overwriting the 8010 fallback row itself) do not change
            // what gets cloned.
            byte[] templateBytes = new byte[ApCdRowBytes];
            Buffer.BlockCopy(apcd, templateRow, templateBytes, 0, ApCdRowBytes);
            int cloned = 0;
            bool row8010Ok = false;
            int effectOk = 0;
            foreach (int destId in AllCustomAuraIds)
            {
                int idOff;
                if (!TryGetApCdIdOff(apcd, destId, out idOff))
                {
                    // templateRow is only a starting point for TryInsertApCdRow's walk back to the
                    // table start. It is found again after each insert because rows before it may
                    // have moved.
                    if (!TryInsertApCdRow(ref apcd, destId, templateBytes, templateRow))
                    {
                        LogInfo("WARN AP/CD row " + destId + " not in table 0x" + ApCdHash.ToString("X16"));
                        continue;
                    }
                    if (!TryGetApCdIdOff(apcd, destId, out idOff))
                    {
                        LogInfo("WARN AP/CD insert " + destId + " not findable after insert");
                        continue;
                    }
                    if (TryGetApCdIdOff(apcd, templateId, out templateIdOff))
                        templateRow = templateIdOff - ApCdIdInRow;
                    LogInfo("AP/CD inserted 194-byte row for unused 133-slot " + destId);
                }
                int rowStart = idOff - ApCdIdInRow;
                int effectOff = rowStart + ApCdEffectInRow;
                int oldAp = apcd[idOff + 20];
                int oldCd = BitConverter.ToInt32(apcd, rowStart);
                int oldEffect = apcd[effectOff] | (apcd[effectOff + 1] << 8);
                // The whole row, cooldown and AP bytes included, comes from the template; only the
                // id and the effect are then set per aura.
                Buffer.BlockCopy(templateBytes, 0, apcd, rowStart, ApCdRowBytes);
                apcd[idOff] = (byte)(destId & 0xff);
                apcd[idOff + 1] = (byte)((destId >> 8) & 0xff);
                int wantEffect;
                if (!TankAuraEffectIds.TryGetValue(destId, out wantEffect))
                    wantEffect = StandStrongEffectId;
                apcd[effectOff] = (byte)(wantEffect & 0xff);
                apcd[effectOff + 1] = (byte)((wantEffect >> 8) & 0xff);
                int newAp = apcd[idOff + 20];
                int newCd = BitConverter.ToInt32(apcd, rowStart);
                int newEffect = apcd[effectOff] | (apcd[effectOff + 1] << 8);
                int painted = 0;
                int iconId;
                if (TankAuraIconIds.TryGetValue(destId, out iconId))
                {
                    // Icon values are replaced inside the row. Rewriting the effect afterwards
                    // keeps it at the mapped value even if a painted pair overlapped its bytes.
                    painted += PaintU16(apcd, rowStart, ApCdRowBytes, StandStrongIconId, iconId);
                    painted += PaintU16(apcd, rowStart, ApCdRowBytes, StockTauntIconId, iconId);
                    painted += PaintU16(apcd, rowStart, ApCdRowBytes, KotbsAuraIconId, iconId);
                    painted += PaintU16(apcd, rowStart, ApCdRowBytes, LegacyCustomIconId, iconId);
                    apcd[effectOff] = (byte)(wantEffect & 0xff);
                    apcd[effectOff + 1] = (byte)((wantEffect >> 8) & 0xff);
                    newEffect = apcd[effectOff] | (apcd[effectOff + 1] << 8);
                }
                int leftover175 = CountU16(apcd, rowStart, ApCdRowBytes, StandStrongIconId);
                int expectEffect;
                TankAuraEffectIds.TryGetValue(destId, out expectEffect);
                bool ok = newEffect == expectEffect && newEffect != StandStrongEffectId;
                if (ok)
                    effectOk++;
                LogInfo("cloned AP/CD row " + templateId + " -> " + destId
                    + " AP " + oldAp + "->" + newAp
                    + " CD " + oldCd + "->" + newCd
                    + " effect " + oldEffect + "->" + newEffect
                    + " (want " + expectEffect + " ok=" + ok
                    + ") leftover u16_175=" + leftover175
                    + " paintedApIconSlots=" + painted
                    + " cmd0=" + (apcd[idOff + 22] | (apcd[idOff + 23] << 8))
                    + " hash 0x" + ApCdHash.ToString("X16"));
                // 8010 counts as fully right only with AP byte 0, cooldown 4500, no 175 left and
                // effect 1430. The flag only affects the warning log below.
                if (destId == 8010 && newAp == 0 && newCd == 4500 && leftover175 == 0 && newEffect == MyrmidiaFuryEffectId)
                    row8010Ok = true;
                cloned++;
            }

            int standIdOff;
            // Guard: 8006 must still carry effect 1405 after cloning. If it does not, the method
            // returns false and the modified table is not written.
            if (TryGetApCdIdOff(apcd, SelfToggleTemplateId, out standIdOff))
            {
                int standRow = standIdOff - ApCdIdInRow;
                int standEffect = apcd[standRow + ApCdEffectInRow] | (apcd[standRow + ApCdEffectInRow + 1] << 8);
                LogInfo("prove Stand Strong " + SelfToggleTemplateId + " effect still " + standEffect
                    + " (want " + StandStrongEffectId + ") ok=" + (standEffect == StandStrongEffectId));
                if (standEffect != StandStrongEffectId)
                {
                    LogInfo("FAILED Stand Strong effect corrupted — abort AP/CD write");
                    return false;
                }
            }
            if (cloned > 0)
                myp.UpdateFile(ApCdHash, apcd);
            if (cloned < AllCustomAuraIds.Length || !row8010Ok || effectOk < AllCustomAuraIds.Length)
                LogInfo("WARN AP/CD clone incomplete count " + cloned + "/" + AllCustomAuraIds.Length
                    + " row8010Ok=" + row8010Ok + " effectOk=" + effectOk + " — Play continues");
            return true;
        }

        private static int CountU16(byte[] raw, int off, int len, int val)
        {
            int count = 0;
            // Counts non-overlapping little-endian occurrences of val within len bytes from off.
            // Unlike PaintU16, which starts at byte 2, it starts at byte 0.
            if (raw == null || val <= 0)
                return 0;
            byte lo = (byte)(val & 0xff);
            byte hi = (byte)((val >> 8) & 0xff);
            for (int i = 0; i + 1 < len && off + i + 1 < raw.Length; i++)
            {
                if (raw[off + i] == lo && raw[off + i + 1] == hi)
                {
                    count++;
                    i++;
                }
            }
            return count;
        }

        private static bool TryInsertApCdRow(ref byte[] raw, int destId, byte[] template, int knownRow)
        {
            // Walks back from knownRow in 194-byte steps while the id at row byte 36 lies between
            // 1 and 28998, to find the table start. It then walks forward to the first row with a
            // larger id and inserts the template before it, or after the last valid row. Example:
            // with rows 8009 and 8011, 8010 lands between them. An out-of-range knownRow starts
            // the walk at 0.
            if (raw == null || template == null || template.Length != ApCdRowBytes)
                return false;
            int tableStart = 0;
            if (knownRow >= 0 && knownRow + ApCdRowBytes <= raw.Length)
            {
                tableStart = knownRow;
                while (tableStart >= ApCdRowBytes)
                {
                    int prev = tableStart - ApCdRowBytes;
                    if (prev + ApCdIdInRow + 1 >= raw.Length)
                        break;
                    int prevId = raw[prev + ApCdIdInRow] | (raw[prev + ApCdIdInRow + 1] << 8);
                    if (prevId < 1 || prevId > 28998)
                        break;
                    tableStart = prev;
                }
            }
            int insertAt = raw.Length;
            int lastRow = tableStart;
            for (int row = tableStart; row + ApCdRowBytes <= raw.Length; row += ApCdRowBytes)
            {
                int rowId = raw[row + ApCdIdInRow] | (raw[row + ApCdIdInRow + 1] << 8);
                // An id outside 1 to 28998 ends the walk, so bytes after the last row are not read
                // as rows.
                if (rowId < 1 || rowId > 28998)
                    break;
                lastRow = row;
                // The first row with a larger id marks the insert point; setting lastRow to -1
                // stops the after-last-row placement below.
                if (rowId > destId)
                {
                    insertAt = row;
                    lastRow = -1;
                    break;
                }
            }
            if (lastRow >= 0)
                insertAt = lastRow + ApCdRowBytes;
            byte[] outBuf = new byte[raw.Length + ApCdRowBytes];
            if (insertAt > 0)
                Buffer.BlockCopy(raw, 0, outBuf, 0, insertAt);
            Buffer.BlockCopy(template, 0, outBuf, insertAt, ApCdRowBytes);
            outBuf[insertAt + ApCdIdInRow] = (byte)(destId & 0xff);
            outBuf[insertAt + ApCdIdInRow + 1] = (byte)((destId >> 8) & 0xff);
            int tail = raw.Length - insertAt;
            if (tail > 0)
                Buffer.BlockCopy(raw, insertAt, outBuf, insertAt + ApCdRowBytes, tail);
            raw = outBuf;
            return true;
        }

        private static bool TryInsertAbilityObjectRow(ref byte[] raw, int destId, byte[] template133)
        {
            // Tries the nearest lower id within 64 that can be found and inserts right after its
            // record; failing that, the nearest higher id within 64, inserting right before it.
            // Example: inserting 9227 with 9226 found at 4000 and stride 133 places the new record
            // at 4133. Returns false when no neighbour is found in that window.
            if (raw == null || template133 == null || template133.Length != AbilityObjectStride)
                return false;
            int insertAt = -1;
            for (int prevId = destId - 1; prevId >= destId - 64 && prevId > 0; prevId--)
            {
                int prevOff;
                int prevStride;
                if (TryFindAbilityObjectOff(raw, prevId, out prevOff, out prevStride))
                {
                    // Uses the neighbour's detected stride, so a wide neighbour record is passed
                    // over whole.
                    insertAt = prevOff + prevStride;
                    break;
                }
            }
            if (insertAt < 0)
            {
                for (int nextId = destId + 1; nextId <= destId + 64 && nextId <= 28998; nextId++)
                {
                    int nextOff;
                    int nextStride;
                    if (TryFindAbilityObjectOff(raw, nextId, out nextOff, out nextStride))
                    {
                        insertAt = nextOff;
                        break;
                    }
                }
            }
            if (insertAt < 0 || insertAt > raw.Length)
                return false;
            byte[] outBuf = new byte[raw.Length + AbilityObjectStride];
            if (insertAt > 0)
                Buffer.BlockCopy(raw, 0, outBuf, 0, insertAt);
            Buffer.BlockCopy(template133, 0, outBuf, insertAt, AbilityObjectStride);
            int tail = raw.Length - insertAt;
            if (tail > 0)
                Buffer.BlockCopy(raw, insertAt, outBuf, insertAt + AbilityObjectStride, tail);
            raw = outBuf;
            return true;
        }

        private static void EnsureGapAbilityObjectSlot(ref byte[] raw, int cgOff, int prevId, int destId, int nextId)
        {
            // Inserts destId only when prevId's record is immediately followed by nextId. If
            // destId already follows, or some other id does, nothing changes, so repeated runs do
            // not insert duplicates. The clone is read from cgOff, so that offset must still point
            // at the 8010 record.
            if (raw == null || cgOff < 0)
                return;
            int prevOff;
            int prevStride;
            if (!TryFindAbilityObjectOff(raw, prevId, out prevOff, out prevStride))
                return;
            int gapOff = prevOff + prevStride;
            if (gapOff + 1 >= raw.Length)
                return;
            int followingId = raw[gapOff] | (raw[gapOff + 1] << 8);
            if (followingId == destId)
                return;
            if (followingId != nextId)
                return;
            byte[] clone = new byte[AbilityObjectStride];
            Buffer.BlockCopy(raw, cgOff, clone, 0, AbilityObjectStride);
            clone[0] = (byte)(destId & 0xff);
            clone[1] = (byte)((destId >> 8) & 0xff);
            ClearAbilityObjectUsability(clone, 0, AbilityObjectStride);
            PaintAbilityObjectCareer(clone, 0, AbilityObjectStride, destId);
            byte[] outBuf = new byte[raw.Length + AbilityObjectStride];
            Buffer.BlockCopy(raw, 0, outBuf, 0, gapOff);
            Buffer.BlockCopy(clone, 0, outBuf, gapOff, AbilityObjectStride);
            Buffer.BlockCopy(raw, gapOff, outBuf, gapOff + AbilityObjectStride, raw.Length - gapOff);
            raw = outBuf;
            LogInfo("ability object GAP-INSERT " + destId + " between " + prevId + " and " + nextId
                + " off=" + gapOff + " career " + ReadCareerPackage(raw, gapOff, AbilityObjectStride) + " @+125");
        }

        private static bool PatchAbilityRequirementExport(MYP myp)
        {
            // Splits the requirement table into records, keeps the bytes before the first record,
            // and drops each record whose leading u16 is a custom id other than 8010 or a retired
            // id. It then confirms no custom id other than 8010 still has a record. An absent or
            // tiny table counts as success.
            if (!myp.Enteries.ContainsKey(AbilityRequirementHash))
            {
                LogInfo("AbilityRequirementExport hash 0x" + AbilityRequirementHash.ToString("X16") + " absent (CG 8010 has none — OK)");
                return true;
            }
            byte[] raw = myp.ReadFile(myp.Enteries[AbilityRequirementHash]);
            if (raw == null || raw.Length < 8)
            {
                LogInfo("AbilityRequirementExport empty — skip");
                return true;
            }
            HashSet<int> deleteIds = new HashSet<int>(AllCustomAuraIds);
            foreach (int id in RetiredLongTauntIds)
                deleteIds.Add(id);
            deleteIds.Remove(8010);
            List<int> starts = new List<int>();
            // Records are found by pattern alone: any position with AA AA AA AA at +2 to +5 starts
            // a record, which ends where the next one starts. Example: starts at 10 and 50 give a
            // record of bytes 10 to 49, and the last record runs to the end of the table.
            for (int i = 0; i + 5 < raw.Length; i++)
            {
                if (raw[i + 2] == 0xAA && raw[i + 3] == 0xAA && raw[i + 4] == 0xAA && raw[i + 5] == 0xAA)
                    starts.Add(i);
            }
            if (starts.Count == 0)
            {
                LogInfo("AbilityRequirementExport no AAAA records");
                return true;
            }
            List<byte> kept = new List<byte>(raw.Length);
            int stripped = 0;
            for (int i = 0; i < starts[0]; i++)
                kept.Add(raw[i]);
            for (int r = 0; r < starts.Count; r++)
            {
                int start = starts[r];
                int end = r + 1 < starts.Count ? starts[r + 1] : raw.Length;
                int id = raw[start] | (raw[start + 1] << 8);
                if (deleteIds.Contains(id))
                {
                    LogInfo("AbilityRequirementExport DELETE id=" + id + " off=" + start + " len=" + (end - start) + " (match CG 8010: no req record)");
                    stripped++;
                }
                else
                {
                    for (int i = start; i < end; i++)
                        kept.Add(raw[i]);
                }
            }
            byte[] outRaw = kept.ToArray();
            // Written only when at least one record was dropped.
            if (stripped > 0)
                myp.UpdateFile(AbilityRequirementHash, outRaw);
            LogInfo("AbilityRequirementExport stripped records=" + stripped + " bytes=" + outRaw.Length);
            foreach (int id in AllCustomAuraIds)
            {
                if (id == 8010)
                    continue;
                bool has = HasReqRecord(outRaw, id);
                LogInfo("verify AbilityRequirementExport no record " + id + "=" + (!has) + " (CG 8010 has none)");
                // A leftover record makes this step return false. PatchWithResult logs that
                // outcome but does not count it toward success.
                if (has)
                    return false;
            }
            return true;
        }

        private static bool HasReqRecord(byte[] raw, int id)
        {
            // Uses the same id-plus-four-0xAA pattern as the split above, anywhere in the buffer.
            if (raw == null || raw.Length < 6)
                return false;
            byte lo = (byte)(id & 0xff);
            byte hi = (byte)((id >> 8) & 0xff);
            for (int i = 0; i + 5 < raw.Length; i++)
            {
                if (raw[i] == lo && raw[i + 1] == hi
                    && raw[i + 2] == 0xAA && raw[i + 3] == 0xAA && raw[i + 4] == 0xAA && raw[i + 5] == 0xAA)
                    return true;
            }
            return false;
        }

        private static bool TryGetApCdIdOff(byte[] raw, int id, out int idOff)
        {
            // Returns the offset of the id field (row start + 36), not the row start. A candidate
            // needs the id pair and a u16 of 360 eight bytes after it. It is confirmed when the
            // row 194 bytes later holds an id 1 to 12 higher. The last confirmed hit wins, else
            // the first unconfirmed one. Tables under 230 bytes are rejected.
            idOff = -1;
            if (raw == null || raw.Length < 230)
                return false;
            byte lo = (byte)(id & 0xff);
            byte hi = (byte)((id >> 8) & 0xff);
            int confirmed = -1;
            int first = -1;
            // Scanning starts at 36, so the computed row start is never negative.
            for (int i = ApCdIdInRow; i + 21 < raw.Length; i++)
            {
                if (raw[i] != lo || raw[i + 1] != hi || i + 9 >= raw.Length || (raw[i + 8] | (raw[i + 9] << 8)) != 360)
                    continue;
                int rowStart = i - ApCdIdInRow;
                if (first < 0)
                    first = i;
                int nextRow = rowStart + ApCdRowBytes;
                if (nextRow + ApCdIdInRow + 1 < raw.Length)
                {
                    int nextId = raw[nextRow + ApCdIdInRow] | (raw[nextRow + ApCdIdInRow + 1] << 8);
                    if (nextId >= id + 1 && nextId <= id + 12)
                        confirmed = i;
                }
            }
            idOff = confirmed >= 0 ? confirmed : first;
            return idOff >= 0;
        }

        private static bool PatchHash(MYP myp, long hash, bool names, bool desc)
        {
            // Decodes the table, rewrites name or desc rows, and writes the result back in the
            // original encoding only when the text changed. Absent keys and tables under 40 bytes
            // return false without a write. The names flag chooses the rewrite; the desc flag only
            // adds preview logging for the desc key.
            if (!myp.Enteries.ContainsKey(hash))
                return false;
            byte[] raw = myp.ReadFile(myp.Enteries[hash]);
            if (raw == null || raw.Length < 40)
                return false;
            string text = Decode(raw);
            string rewritten = names ? RewriteNameTable(text) : RewriteDescTable(text);
            if (rewritten == null)
                return false;
            if (rewritten != text)
            {
                myp.UpdateFile(hash, Encode(raw, rewritten));
                LogInfo((names ? "Patched names" : "Patched descriptions") + " hash 0x" + hash.ToString("X16"));
            }
            else
                LogInfo((names ? "Names" : "Descriptions") + " already exact-row patched hash 0x" + hash.ToString("X16"));
            if (desc && hash == EnglishDescHash)
            {
                LogInfo("8010 desc rewrite: " + Preview8010(rewritten));
                LogInfo("8010 desc first200: " + FirstChars(FindRowRaw(rewritten, 8010), 200));
            }
            // Success means the marker text is present, not that every row was found: eight aura
            // names for name tables, the 8010 row rules for descriptions.
            if (!names)
                return HasAuraDescs(rewritten);
            return HasAuraNames(rewritten);
        }

        private static bool HasAuraNames(string text)
        {
            // All eight names must appear somewhere in the text, so a table with only some rows
            // rewritten fails.
            return text != null
                && text.IndexOf("Compelling Glory", StringComparison.Ordinal) >= 0
                && text.IndexOf("Oathtaker's Grudge", StringComparison.Ordinal) >= 0
                && text.IndexOf("Void Grip", StringComparison.Ordinal) >= 0
                && text.IndexOf("Ruinous Presence", StringComparison.Ordinal) >= 0
                && text.IndexOf("Radiant Succor", StringComparison.Ordinal) >= 0
                && text.IndexOf("Ruinous Succor", StringComparison.Ordinal) >= 0
                && text.IndexOf("Martial Fury", StringComparison.Ordinal) >= 0
                && text.IndexOf("Ruinous Onslaught", StringComparison.Ordinal) >= 0;
        }

        private static bool HasAuraDescs(string text)
        {
            // Two phrases must appear anywhere. The 8010 row must exist and lack 'Type:', 'enrage'
            // (in any case) and '{COM_', and its text after the first tab must start with 'You ',
            // 'A ' or 'Your '. Example: '8010\tYou radiate…' passes; '8010\tType: Command…' fails.
            if (text == null)
                return false;
            if (text.IndexOf("Stacks alongside other auras", StringComparison.Ordinal) < 0)
                return false;
            if (text.IndexOf("blinding tactical majesty of Myrmidia", StringComparison.Ordinal) < 0)
                return false;
            string row = FindRowRaw(text, 8010);
            if (row == null)
                return false;
            if (row.IndexOf("Type:", StringComparison.Ordinal) >= 0)
                return false;
            if (row.IndexOf("enrage", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            if (row.IndexOf("{COM_", StringComparison.Ordinal) >= 0)
                return false;
            int tab = row.IndexOf('\t');
            // At least three characters must follow the tab.
            if (tab < 0 || tab + 3 >= row.Length)
                return false;
            string body = row.Substring(tab + 1);
            if (!body.StartsWith("You ", StringComparison.Ordinal)
                && !body.StartsWith("A ", StringComparison.Ordinal)
                && !body.StartsWith("Your ", StringComparison.Ordinal))
                return false;
            return true;
        }

        private static bool LooksLikeNameTable(string text)
        {
            // Test that text looks like the names table: all four markers must appear.
            return text != null
                && text.IndexOf("Axe Toss", StringComparison.Ordinal) >= 0
                && text.IndexOf("1352\t", StringComparison.Ordinal) >= 0
                && text.IndexOf("8010\t", StringComparison.Ordinal) >= 0
                && text.IndexOf("Stand Strong", StringComparison.Ordinal) >= 0;
        }

        private static bool LooksLikeDescTable(string text)
        {
            // Test that text looks like the desc table: both markers must appear.
            return text != null
                && text.IndexOf("You enrage your opponent", StringComparison.Ordinal) >= 0
                && text.IndexOf("8010\t", StringComparison.Ordinal) >= 0;
        }

        private static string RewriteNameTable(string text)
        {
            // For each NameSpec, replaces the first line starting with its id and a tab by the id,
            // a tab, the name and '^n'; ids without a line are logged, not appended. When nothing
            // changed, the original string instance is returned, which PatchHash uses to skip the
            // write. Example: "1389\tOld^n" becomes "1389\tOathtaker's Grudge^n".
            if (string.IsNullOrEmpty(text))
                return text;
            string nl = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            // A lone CR also counts as a line break, but the output uses only the style detected
            // above.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool changed = false;
            foreach (NameSpec spec in Names)
            {
                string prefix = spec.Id + "\t";
                string wanted = spec.Id + "\t" + spec.Name + "^n";
                bool found = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!lines[i].StartsWith(prefix, StringComparison.Ordinal))
                        continue;
                    found = true;
                    if (lines[i] != wanted)
                    {
                        lines[i] = wanted;
                        changed = true;
                    }
                    break;
                }
                if (!found)
                    LogInfo("name row " + spec.Id + " not found (will not append)");
            }
            if (!changed)
                return text;
            return JoinLines(lines, nl, text.EndsWith("\n") || text.EndsWith("\r"));
        }

        private static string RewriteDescTable(string text)
        {
            // Unlike the name rewrite, every line whose id matches a NameSpec is replaced,
            // duplicates included, by the id, a tab and the description, with no '^n' suffix.
            if (string.IsNullOrEmpty(text))
                return text;
            string nl = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool changed = false;
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                NameSpec spec;
                if (!TryExactAuraRow(lines[i], out spec))
                    continue;
                seen.Add(spec.Id);
                string wanted = spec.Id + "\t" + spec.Desc;
                if (lines[i] != wanted)
                {
                    lines[i] = wanted;
                    changed = true;
                }
            }
            foreach (NameSpec spec in Names)
            {
                if (!seen.Contains(spec.Id))
                    LogInfo("FAILED desc row " + spec.Id + " not found (will not append)");
            }
            if (!changed)
                return text;
            return JoinLines(lines, nl, text.EndsWith("\n") || text.EndsWith("\r"));
        }

        private static bool TryExactAuraRow(string line, out NameSpec spec)
        {
            // Returns the first NameSpec whose id and tab start the line. The tab keeps id 1389
            // from matching a line for 13890.
            spec = new NameSpec();
            if (string.IsNullOrEmpty(line))
                return false;
            foreach (NameSpec candidate in Names)
            {
                if (line.StartsWith(candidate.Id + "\t", StringComparison.Ordinal))
                {
                    spec = candidate;
                    return true;
                }
            }
            return false;
        }

        private static string JoinLines(string[] lines, string nl, bool trailingNl)
        {
            // Drops trailing empty lines and appends nl after each remaining line, then removes
            // the final nl unless the source ended with a line break. Example: ['a','b',''] with
            // '\n' gives 'a\nb\n' when trailingNl is true and 'a\nb' when false. Several trailing
            // blank lines in the source collapse to one line ending.
            StringBuilder sb = new StringBuilder();
            int last = lines.Length - 1;
            while (last >= 0 && string.IsNullOrEmpty(lines[last]))
                last--;
            for (int i = 0; i <= last; i++)
            {
                sb.Append(lines[i]);
                sb.Append(nl);
            }
            if (!trailingNl && sb.Length >= nl.Length)
                sb.Length -= nl.Length;
            return sb.ToString();
        }

        private static string Decode(byte[] raw)
        {
            // UTF-16LE when the FF FE mark is present, UTF-8 when EF BB BF is present (the mark is
            // dropped either way). Otherwise UTF-8, unless the decoded text contains a NUL, in
            // which case the bytes are read as unmarked UTF-16LE. A null array throws.
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                return Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
            string text = Encoding.UTF8.GetString(raw);
            if (text.IndexOf('\0') >= 0)
                return Encoding.Unicode.GetString(raw);
            return text;
        }

        private static byte[] Encode(byte[] original, string text)
        {
            // Makes the same choice as Decode from the original bytes, so the rewritten table
            // keeps its encoding and byte-order mark.
            if (original.Length >= 2 && original[0] == 0xFF && original[1] == 0xFE)
            {
                byte[] body = Encoding.Unicode.GetBytes(text);
                byte[] outBuf = new byte[body.Length + 2];
                outBuf[0] = 0xFF;
                outBuf[1] = 0xFE;
                Buffer.BlockCopy(body, 0, outBuf, 2, body.Length);
                return outBuf;
            }
            if (original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF)
            {
                byte[] body = Encoding.UTF8.GetBytes(text);
                byte[] outBuf = new byte[body.Length + 3];
                outBuf[0] = 0xEF;
                outBuf[1] = 0xBB;
                outBuf[2] = 0xBF;
                Buffer.BlockCopy(body, 0, outBuf, 3, body.Length);
                return outBuf;
            }
            if (Encoding.UTF8.GetString(original).IndexOf('\0') >= 0)
                return Encoding.Unicode.GetBytes(text);
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// The six tank aura ids; only these get their AP/CD rows checked in Verify8010PostInject.
        /// </summary>
        private static readonly int[] TankAuraIds = { 8010, 1389, 1697, 8305, 8991, 9322 };
        /// <summary>
        /// Grouping by role; the patch steps themselves iterate AllCustomAuraIds.
        /// </summary>
        private static readonly int[] HealerAuraIds =
        {
            9227, // Isha's Embrace
            1620, // Radiant Succor
            9631, // Blood Covenant
            8609, // Harbinger's Bloom
            1920  // Ruinous Succor
        };
        private static readonly int[] DpsAuraIds =
        {
            8155, // Aqshy's Radiance
            8102, // Righteous Conflagration
            9156, // Khaine's Whisper
            1467, // Martial Fury
            9196, // Chracean Pride
            1504, // Flak Shrapnel
            9518, // Dhar's Vortex
            9452, // Venomous Shroud
            8388, // Gift of the Changeling
            1696, // Ruinous Onslaught
            8468, // Disk of Dhar
            1880  // Biting Swarm
        };
        /// <summary>
        /// The 23 ids the patch steps iterate, 8010 first. An id added here also needs entries in
        /// TankAuraCareerPackage, TankAuraIconIds and TankAuraEffectIds and a NameSpec; without
        /// them, the object step skips it, the AP/CD step falls back to effect 1405, and no name is
        /// written.
        /// </summary>
        private static readonly int[] AllCustomAuraIds =
        {
            8010, 1389, 1697, 8305, 8991, 9322,
            9227, 1620, 9631, 8609, 1920,
            8155, 8102, 9156, 1467, 9196, 1504, 9518, 9452, 8388, 1696, 8468, 1880
        };

        // Retired ids whose csv and requirement rows are removed as well.
        private static readonly int[] RetiredLongTauntIds = { 1360, 1671, 8322, 9005 };
        /// <summary>Requirement records keyed on ability ids; 8010 has none.</summary>
        private static readonly long AbilityRequirementHash = 363967840408984066L;

        /// <summary>
        /// Used only to preview row 1352 in LogNameRepair.
        /// </summary>
        private const int EventTauntId = 1352;

        /// <summary>
        /// Each entry maps to SelfToggleTemplateId.
        /// </summary>
        private static readonly Dictionary<int, int> TankAuraCardTemplates =
            new Dictionary<int, int>
            {
                { 8010, SelfToggleTemplateId },
                { 1389, SelfToggleTemplateId },
                { 1697, SelfToggleTemplateId },
                { 8305, SelfToggleTemplateId },
                { 8991, SelfToggleTemplateId },
                { 9322, SelfToggleTemplateId },
                { 9227, SelfToggleTemplateId },
                { 1620, SelfToggleTemplateId },
                { 9631, SelfToggleTemplateId },
                { 8609, SelfToggleTemplateId },
                { 1920, SelfToggleTemplateId },
                { 8155, SelfToggleTemplateId },
                { 8102, SelfToggleTemplateId },
                { 9156, SelfToggleTemplateId },
                { 1467, SelfToggleTemplateId },
                { 9196, SelfToggleTemplateId },
                { 1504, SelfToggleTemplateId },
                { 9518, SelfToggleTemplateId },
                { 9452, SelfToggleTemplateId },
                { 8388, SelfToggleTemplateId },
                { 1696, SelfToggleTemplateId },
                { 8468, SelfToggleTemplateId },
                { 1880, SelfToggleTemplateId }
            };

        // Career package byte written at +125 of each ability object.
        private static readonly Dictionary<int, byte> TankAuraCareerPackage =
            new Dictionary<int, byte>
        {
            { 1389, 1 },   // Oathtaker's Grudge
            { 1697, 5 },   // Da Biggest
            { 8010, 11 },  // Compelling Glory
            { 8305, 13 },  // Void Grip
            { 8991, 3 },   // Vaul's Retribution
            { 9322, 15 },  // Ruinous Presence
            { 9227, 0 },   // Isha's Embrace
            { 1620, 22 },  // Radiant Succor
            { 9631, 13 },  // Blood Covenant
            { 8609, 23 },  // Harbinger's Bloom
            { 1920, 23 },  // Ruinous Succor
            { 8155, 13 },  // Aqshy's Radiance
            { 8102, 6 },   // Righteous Conflagration
            { 9156, 23 },  // Khaine's Whisper
            { 1467, 4 },   // Martial Fury
            { 9196, 11 },  // Chracean Pride
            { 1504, 2 },   // Flak Shrapnel
            { 9518, 22 },  // Dhar's Vortex
            { 9452, 25 },  // Venomous Shroud
            { 8388, 13 },  // Gift of the Changeling
            { 1696, 4 },   // Ruinous Onslaught
            { 8468, 11 },  // Disk of Dhar
            { 1880, 2 }    // Biting Swarm
        };

        // Every aura card uses icon 20.
        private static readonly Dictionary<int, int> TankAuraIconIds =
            new Dictionary<int, int>
        {
            { 8010, KotbsAuraIconId },
            { 1389, KotbsAuraIconId }, // Kotbs
            { 1697, KotbsAuraIconId }, // Kotbs
            { 8305, KotbsAuraIconId }, // Kotbs
            { 8991, KotbsAuraIconId }, // Kotbs
            { 9322, KotbsAuraIconId }, // Kotbs
            { 9227, KotbsAuraIconId }, // Healer
            { 1620, KotbsAuraIconId }, // Healer
            { 9631, KotbsAuraIconId }, // Healer
            { 8609, KotbsAuraIconId }, // Healer
            { 1920, KotbsAuraIconId }, // Healer
            { 8155, KotbsAuraIconId }, // DPS
            { 8102, KotbsAuraIconId }, // DPS
            { 9156, KotbsAuraIconId }, // DPS
            { 1467, KotbsAuraIconId }, // DPS
            { 9196, KotbsAuraIconId }, // DPS
            { 1504, KotbsAuraIconId }, // DPS
            { 9518, KotbsAuraIconId }, // DPS
            { 9452, KotbsAuraIconId }, // DPS
            { 8388, KotbsAuraIconId }, // DPS
            { 1696, KotbsAuraIconId }, // DPS
            { 8468, KotbsAuraIconId }, // DPS
            { 1880, KotbsAuraIconId }  // DPS
        };

        // CG keeps 1430; every other aura gets its own effect id.
        private static readonly Dictionary<int, int> TankAuraEffectIds =
            new Dictionary<int, int>
        {
            { 8010, MyrmidiaFuryEffectId },
            { 1389, OathtakerEffectId },
            { 1697, DaBiggestEffectId },
            { 8305, VoidGripEffectId },
            { 8991, VaulsEffectId },
            { 9322, GraveEffectId },
            { 9227, IshasEmbraceEffectId },
            { 1620, AncestorsHearthEffectId },
            { 9631, BloodCovenantEffectId },
            { 8609, HarbingersBloomEffectId },
            { 1920, GorksGreenGlowEffectId },
            { 8155, AqshysRadianceEffectId },
            { 8102, RighteousConflagrationEffectId },
            { 9156, KhainesWhisperEffectId },
            { 1467, GrimnirsFrenzyEffectId },
            { 9196, ChraceanPrideEffectId },
            { 1504, FlakShrapnelEffectId },
            { 9518, DharsVortexEffectId },
            { 9452, VenomousShroudEffectId },
            { 8388, GiftOfTheChangelingEffectId },
            { 1696, WaaaghChopEffectId },
            { 8468, DiskOfDharEffectId },
            { 1880, BitingSwarmEffectId }
        };

        /// <summary>Csv icon slot per aura effect: Myrmidia keeps 1430; every other aura gets an ascending icon id.</summary>
        private struct AuraIconSpec
        {
            public int EffectId;
            /// <summary>
            /// Written into both Icon columns of the csv row.
            /// </summary>
            public int CsvIconId;
            /// <summary>
            /// Appears only in log lines.
            /// </summary>
            public string AbiEmFile;
            /// <summary>
            /// The second csv column. Together with EffectId it forms the text the csv verifiers
            /// search for.
            /// </summary>
            public string CsvName;
            public AuraIconSpec(int effectId, int csvIconId, string abiEmFile, string csvName)
            {
                EffectId = effectId;
                CsvIconId = csvIconId;
                AbiEmFile = abiEmFile;
                CsvName = csvName;
            }
        }

        /// <summary>
        /// Index 0 must stay the 1430 entry: the upsert and verify loops both start at 1, and the
        /// 1430 row is handled by its own code path.
        /// </summary>
        private static readonly AuraIconSpec[] TankAuraCsvIcons =
        {
            new AuraIconSpec(MyrmidiaFuryEffectId, CompellingGloryCsvIconId, "abi_em_compellingglory.dds", "Myrmidia's Fury"),
            new AuraIconSpec(OathtakerEffectId, OathtakerCsvIconId, "abi_em_oathtakersgrudge.dds", "Oathtaker Aura Icon"),
            new AuraIconSpec(DaBiggestEffectId, DaBiggestCsvIconId, "abi_em_dabiggest.dds", "Da Biggest Aura Icon"),
            new AuraIconSpec(VoidGripEffectId, VoidGripCsvIconId, "abi_em_voidgrip.dds", "Void Grip Aura Icon"),
            new AuraIconSpec(VaulsEffectId, VaulsCsvIconId, "abi_em_vaulsretribution.dds", "Vaul Aura Icon"),
            new AuraIconSpec(GraveEffectId, GraveCsvIconId, "abi_em_graveattraction.dds", "Grave Aura Icon"),
            new AuraIconSpec(SigmarsRadianceEffectId, SigmarsRadianceCsvIconId, "abi_em_sigmarsradiance.dds", "Sigmar Radiance Icon"),
            new AuraIconSpec(IshasEmbraceEffectId, IshasEmbraceCsvIconId, "abi_em_ishasembrace.dds", "Isha Embrace Icon"),
            new AuraIconSpec(AncestorsHearthEffectId, AncestorsHearthCsvIconId, "abi_em_ancestorshearth.dds", "Ancestor Hearth Icon"),
            new AuraIconSpec(BloodCovenantEffectId, BloodCovenantCsvIconId, "abi_em_bloodcovenant.dds", "Blood Covenant Icon"),
            new AuraIconSpec(HarbingersBloomEffectId, HarbingersBloomCsvIconId, "abi_em_harbingersbloom.dds", "Harbinger Bloom Icon"),
            new AuraIconSpec(GorksGreenGlowEffectId, GorksGreenGlowCsvIconId, "abi_em_gorksgreenglow.dds", "Gork Green Glow Icon"),
            new AuraIconSpec(AqshysRadianceEffectId, AqshysRadianceCsvIconId, "abi_em_aqshysradiance.dds", "Aqshy Radiance Icon"),
            new AuraIconSpec(RighteousConflagrationEffectId, RighteousConflagrationCsvIconId, "abi_em_righteousconflagration.dds", "Righteous Conflag Icon"),
            new AuraIconSpec(KhainesWhisperEffectId, KhainesWhisperCsvIconId, "abi_em_khaineswhisper.dds", "Khaine Whisper Icon"),
            new AuraIconSpec(GrimnirsFrenzyEffectId, GrimnirsFrenzyCsvIconId, "abi_em_grimnirsfrenzy.dds", "Grimnir Frenzy Icon"),
            new AuraIconSpec(ChraceanPrideEffectId, ChraceanPrideCsvIconId, "abi_em_chraceanpride.dds", "Chracean Pride Icon"),
            new AuraIconSpec(FlakShrapnelEffectId, FlakShrapnelCsvIconId, "abi_em_flakshrapnel.dds", "Flak Shrapnel Icon"),
            new AuraIconSpec(DharsVortexEffectId, DharsVortexCsvIconId, "abi_em_dharsvortex.dds", "Dhar Vortex Icon"),
            new AuraIconSpec(VenomousShroudEffectId, VenomousShroudCsvIconId, "abi_em_venomousshroud.dds", "Venomous Shroud Icon"),
            new AuraIconSpec(GiftOfTheChangelingEffectId, GiftOfTheChangelingCsvIconId, "abi_em_giftofthechangeling.dds", "Changeling Gift Icon"),
            new AuraIconSpec(WaaaghChopEffectId, WaaaghChopCsvIconId, "abi_em_waaaghchop.dds", "Waaagh Chop Icon"),
            new AuraIconSpec(DiskOfDharEffectId, DiskOfDharCsvIconId, "abi_em_diskofdhar.dds", "Disk of Dhar Icon"),
            new AuraIconSpec(BitingSwarmEffectId, BitingSwarmCsvIconId, "abi_em_bitingswarm.dds", "Biting Swarm Icon")
        };

        /// <summary>
        /// One aura's id, display name and tooltip text. RewriteNameTable writes Name with a '^n'
        /// suffix, and RewriteDescTable writes Desc as is.
        /// </summary>
        private struct NameSpec
        {
            public int Id;
            public string Name;
            public string Desc;

            public NameSpec(int id, string name, string desc)
            {
                Id = id;
                Name = name;
                Desc = desc;
            }
        }

        // Names and tooltip text written into the ability string tables. Placeholders must not use {COM_*}.
        private static readonly NameSpec[] Names =
        {
            new NameSpec(8010, "Compelling Glory",
                "You radiate the blinding tactical majesty of Myrmidia, commanding the undivided attention of all nearby adversaries. Every 5 seconds, all enemies within 30 feet are provoked into a moderate frenzy, increasing their hate towards you. While affected, their focus is fixed firmly on your shield. This is a toggled ability that can only be active with one Command at a time. Stacks alongside other auras."),
            new NameSpec(1389, "Oathtaker's Grudge",
                "You project a heavy, unyielding zone of ancestral stubbornness that nearby foes find impossible to ignore. Every 5 seconds, all enemies within 30 feet suffer a moderate surge of frustration, forcing them to turn their anger and attacks toward you. This effect will actively fuel your Grudge meter when they strike your defenses. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(8991, "Vaul's Retribution",
                "Your blade weaves a hypnotic and flawless pattern of elven martial perfection that infuriates your opponents. Every 5 seconds, the sheer arrogance of your defense inflicts a moderate psychological provocation on all enemies within 30 feet, compelling them to strike at you in a blind rage. This is a toggled ability that functions alongside your blade forms. Stacks alongside other auras."),
            new NameSpec(8305, "Void Grip",
                "A dark, swirling vortex of Tzeentchian energy emanates from your armor, dragging the minds and malice of nearby mortals toward you. Every 5 seconds, this corrupting gravitational force inflicts a moderate mental pull on all enemies within 30 feet, forcing them to redirect their hate toward your armored form. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(1697, "Da Biggest 'n Da Baddest",
                "You flex, beat your chest, and exude an overwhelming wave of raw green dominance that asserts you are the biggest target on the battlefield. Every 5 seconds, all enemies within 30 feet are moderately triggered by your loud presence, breaking their focus on weaker allies to attack you instead. This is a toggled ability that helps drive you into your best fighting Plans. Stacks alongside other auras."),
            new NameSpec(9322, "Ruinous Presence",
                "You project a chilling aura of absolute contempt that drives nearby opponents into a murderous frenzy. Every 5 seconds, this dark presence inflicts a moderate taunt on all enemies within 30 feet, drawing their blades into your armored reach. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(9227, "Isha's Embrace",
                "You channel a serene, swirling vortex of pure Isha's magic, creating a localized sanctuary of renewal. Every 5 seconds, clean white and jade energies envelop all allies within 30 feet, pulsing a moderate heal to soothe their wounds. This is a toggled ability that balances your natural pool of High Magic."),
            new NameSpec(1620, "Radiant Succor",
                "You kindle a steady radiance of protective Order magic that steadies nearby allies. Every 5 seconds, all allies within 30 feet are bathed in that light, pulsing a moderate heal to reinforce their resolve. This is a toggled ability."),
            new NameSpec(9631, "Blood Covenant",
                "You lace the air with a sinister, crimson mist that transfers stolen vitality directly to your nearby Druchii companions. Every 5 seconds, dark sacrificial magic pulses through all allies within 30 feet, restoring a moderate amount of health to fuel the ongoing slaughter. This is a toggled ability that can only be active with one Rite at a time."),
            new NameSpec(8609, "Harbinger's Bloom",
                "You crack open reality to project a chaotic, shifting purple cloud of Tzeentchian warp energy that forcefully rewrites physical wounds. Every 5 seconds, the unstable energy pulses over all allies within 30 feet, restoring a moderate amount of health by rapidly twisting fractured flesh back together. This is a toggled ability."),
            new NameSpec(1920, "Ruinous Succor",
                "You funnel a crackling current of dark, restorative energy that knits allies back into the fight. Every 5 seconds, ruinous pulses wash over all allies within 30 feet, delivering a moderate heal so the slaughter may continue. This is a toggled ability."),
            new NameSpec(8155, "Aqshy's Radiance",
                "You kindle a living corona of Aqshy that washes your companions in hungry orange flame. Every 5 seconds, this radiance grants a mild damage buff lasting 5 seconds to you and all allies within 30 feet, sharpening magical attacks. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(8102, "Righteous Conflagration",
                "Holy fire coils about your band like a judge's brand, scorching doubt from steel and powder. Every 5 seconds, a mild damage buff lasting 5 seconds empowers you and all allies within 30 feet, boosting physical abilities. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(9156, "Khaine's Whisper",
                "A murderous hush of Khaine slips between bowstrings and blades, urging every strike home. Every 5 seconds, you and all allies within 30 feet gain a mild damage buff lasting 5 seconds that sharpens ranged and physical strikes. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(1467, "Martial Fury",
                "You steel your band with a shared surge of martial fury. Every 5 seconds, a mild damage buff lasting 5 seconds surges through you and all allies within 30 feet, driving their attacks harder. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(9196, "Chracean Pride",
                "The fierce pride of Chrace rolls off you and your lion-kin, stiffening every muscle for the kill. Every 5 seconds, you and all allies within 30 feet receive a mild damage buff lasting 5 seconds that strengthens physical skills. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(1504, "Flak Shrapnel",
                "You vent a storm of engineered shrapnel that rattles rifles and gears into a killing rhythm. Every 5 seconds, you and all allies within 30 feet gain a mild damage buff lasting 5 seconds for physical and ranged attacks. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(9518, "Dhar's Vortex",
                "A swirling gyre of Dhar coils around your cabal, feeding raw Dark Magic into every spell. Every 5 seconds, you and all allies within 30 feet gain a mild damage buff lasting 5 seconds that empowers magical abilities. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(9452, "Venomous Shroud",
                "A sweet poison mist clings to your blades and those of your sisters in the dance. Every 5 seconds, you and all allies within 30 feet receive a mild damage buff lasting 5 seconds that sharpens melee attacks. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(8388, "Gift of the Changeling",
                "Tzeentch's gift ripples through flesh and iron, rewriting blows into stranger, crueler forms. Every 5 seconds, you and all allies within 30 feet gain a mild damage buff lasting 5 seconds that bolsters physical strikes. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(1696, "Ruinous Onslaught",
                "You urge your warband into a shared ruinous onslaught. Every 5 seconds, you and all allies within 30 feet gain a mild damage buff lasting 5 seconds that hardens every strike. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(8468, "Disk of Dhar",
                "Your disk trails a violet wake of Dhar that kisses every nearby caster's focus. Every 5 seconds, you and all allies within 30 feet gain a mild damage buff lasting 5 seconds that intensifies magical attacks. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(1880, "Biting Swarm",
                "A cloud of snapping squiglets and biting flies swirls with your herd, nipping foes and allies into a frenzy. Every 5 seconds, you and all allies within 30 feet receive a mild damage buff lasting 5 seconds that boosts physical attacks. This is a toggled ability. Stacks alongside other auras."),
            new NameSpec(1361, "Shield Sweep",
                "You sweep your shield in a wide arc, knocking enemies back and leaving them vulnerable. [{COM_1361}]")
        };

        /// <summary>
        /// Index 0 serves throughout as the names key. The other four are name keys that the second
        /// pass in PatchWithResult patches directly and that NeedsStockTableRestore judges by index
        /// 0's text.
        /// </summary>
        private static readonly long[] KnownNameHashes =
        {
            -2991303529002920973L,  // data/strings/english/abilitynames.txt
            -8676958116082162842L,
            -4517084704851031694L,
            2221952031994947618L,
            -1173747661332490698L
        };

        private static readonly long EnglishDescHash = 396182630760429074L; // data/strings/english/abilitydesc.txt

        // data.myp: names + tooltips, AP/CD rows and ability object rows.
        private static readonly long ApCdHash = 5509786786921718251L;
        private static readonly long AbilityObjectHash = 5468512263037183238L;

        // Exact .bin rows in aura-repair/ named by hash.
        private static readonly long[] RestoreHashes =
        {
            -2991303529002920973L, // abilitynames
            -8676958116082162842L,
            -4517084704851031694L,
            2221952031994947618L,
            -1173747661332490698L,
            396182630760429074L,   // abilitydesc English
            -8564607386781486918L,
            -6418477353067224073L, // abilities.csv
            840637618995102108L,
            4050996423784137662L,
            5468512263037183238L   // ability objects
        };

        /// <summary>
        /// Hashed at run time with MYP.HashWAR. Substring tests on the English paths decide
        /// gloryNamePatched and descPatched.
        /// </summary>
        private static readonly string[] StringTablePaths =
        {
            "data/strings/english/abilitynames.txt",
            "data/strings/english/abilitydesc.txt",
            "data/strings/french/abilitynames.txt",
            "data/strings/french/abilitydesc.txt",
            "data/strings/german/abilitynames.txt",
            "data/strings/german/abilitydesc.txt",
            "data/strings/italian/abilitynames.txt",
            "data/strings/italian/abilitydesc.txt",
            "data/strings/spanish/abilitynames.txt",
            "data/strings/spanish/abilitydesc.txt"
        };

        /// <summary>Install roots scanned for data.myp.</summary>
        private static readonly string[] KnownInstallRoots =
        {
            @"F:\Warhammer Online - Age of Reckoning",
            @"Z:\Warhammer Online - Age of Reckoning",
            @"F:\WAR",
            @"C:\Program Files (x86)\Warhammer Online - Age of Reckoning",
            @"C:\Games\Warhammer Online - Age of Reckoning",
            @"D:\Games\Warhammer Online - Age of Reckoning",
            @"D:\Games\Warhammer Online - Return of Reckoning",
            @"D:\Warhammer Online - Return of Reckoning",
            @"D:\Warhammer Online - Age of Reckoning",
            @"E:\Warhammer Online - Age of Reckoning"
        };

        /// <summary>
        /// Which of the four ability table keys an archive holds. Any is true when at least one is.
        /// </summary>
        private struct AbilityTablePresence
        {
            public bool EnglishNames;
            public bool EnglishDesc;
            public bool ApCd;
            public bool Objects;
            public bool Any
            {
                get { return EnglishNames || EnglishDesc || ApCd || Objects; }
            }
            public override string ToString()
            {
                return "names=" + EnglishNames + " desc=" + EnglishDesc + " apCd=" + ApCd + " obj=" + Objects;
            }
        }

        /// <summary>
        /// Success plus Skipped means nothing was needed. Skipped with Success false comes from
        /// unsupported clients, which PatchMypFile and Patch still report as true. Reason is for
        /// logs and UserMessage for popups; UserMessage may be null.
        /// </summary>
        public sealed class InjectResult
        {
            public bool Success;
            public bool UnsupportedClient;
            public bool Skipped;
            public string Reason;
            public string UserMessage;
        }
    }
}
