/*
 * Injects nine mask dye tints into art2.myp, then sets one flag byte per mask inside the
 * figleaf.db asset of art.myp. Run is the entry point: it times the work, turns any exception into
 * a failed result and writes a stamp file only when the run passes. Inject runs in a fixed order:
 * skip checks, payload checksum checks, a free-space check, the art2 pass and then the art pass.
 * Each archive pass records every index entry's offset, writes only what differs, reopens the file
 * to read it back, and fails if an untouched entry moved or the entry count is off. Locate parses
 * the decompressed figleaf bytes to find the flag offsets that the art pass changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Launcher
{
    // Mask dye inject. Nine hall/DMR mask dyes: for each mask, the payload .tint blob
    // (payloads\MaskTint\<fig>_tint_01.tint) is written into art2.myp under
    // assetdb\decals\0.fg.0.0.<fig>.@.fg.0.0.<fig>_tint_01.tint, compressed with the donor tint's header,
    // and the flag at byte 9 of the fig's 60-byte decal record in the embedded art.myp\figleaf.db is set to 3.
    // art2 is written FIRST, then art; each write is read back and the index checked for moved entries.
    public static class PatchMaskDye
    {
        /// <summary>
        /// Appears in every result line and in the stamp file, so logs show which build produced a
        /// run.
        /// </summary>
        public const string Build = "20260929-maskDye1";
        /// <summary>
        /// If a file with this name exists in the game root or the launcher folder, Inject skips
        /// before reading any archive.
        /// </summary>
        public const string SkipFlagFileName = "skip-mask-dye-inject.txt";
        public const string StampFileName = "mask-dye-stamp.txt";
        public const string PayloadFolderName = "MaskTint";

        private const string FigleafName = "assetdb/figleaf.db";
        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes; a drive with less free space skips the run.
        /// </summary>
        private const long MinFreeBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Order matters: index i here pairs with PayloadSha[i], and Locate and the flag loop walk
        /// the same order.
        /// </summary>
        private static readonly string[] Figs = { "mask_hall_bl_01", "mask_hall_party_01",
            "mask_hall_skull_01", "mask_hall_rg_01", "mask_dmr_face_01", "mask_dmr_pig_01",
            "mask_dmr_plague_01", "mask_dmr_skull_01", "mask_dmr_sun_01" };
        private static readonly string[] PayloadSha = { // in Figs order
            "F02928CEE79BA4F8F197E298C85AB9A39BF8063131E522318D8A735297A02AC3",
            "F05AC6E3E49850A8322EB2EBB0E2203CCF0ED7FDA982FA1FE2A3F94E7B7C523F",
            "B4DD811E908AB4ECD85643C234751D2C2F9567199A8B89A47B78B93C8A9DB4D8",
            "E2E25E51B751803E9BA36D9CF76B6B1F5ECBBC2D1CF756298F56BDFC3EC592E1",
            "A4340E3748D905FFE7F97AF2770FD2341D4B5C8188E0C58996CCCB57D501CC74",
            "056701B0165F6839256BA43A34B0462259140067D591138B27224904DA953D95",
            "6CE71B9D6E89C92A75C978F30A713C0EB89B85AC12A69A9E58EF383414A606D3",
            "84F70463905C7174DF62B34CF926510D9BB047B6338645F7CCBE531E3EC1F6E8",
            "EF9A41B1087AC6019843675FD54BC3DC20B75B51F690BE955A7E8A9D6A77D8B3" };
        /// <summary>
        /// Only compared to decide whether to log a warning; a different figleaf hash does not stop
        /// the flag patch.
        /// </summary>
        private const string StockFigleafSha =
            "D0C54040FD9453AC510BD12EBC169F5743238A3C060A6E8215E8D429E22AFAEB";
        /// <summary>
        /// For "mask_hall_bl_01" this gives
        /// assetdb/decals/0.fg.0.0.mask_hall_bl_01.@.fg.0.0.mask_hall_bl_01_tint_01.tint, which
        /// HashWAR turns into the archive index key.
        /// </summary>
        private static string TintName(string fig)
        {
            return "assetdb/decals/0.fg.0.0." + fig + ".@.fg.0.0." + fig + "_tint_01.tint";
        }

        /// <summary>
        /// Returns true as soon as either process name has a running process. A lookup that throws
        /// counts as no match for that name, and every returned Process is disposed in finally,
        /// even on the early return.
        /// </summary>
        public static bool DefaultWarRunning()
        {
            foreach (string name in new[] { "WAR", "WAR-play" })
            {
                Process[] procs = null;
                try
                {
                    procs = Process.GetProcessesByName(name);
                    if (procs.Length != 0) return true;
                }
                catch { }
                finally
                {
                    if (procs != null)
                        foreach (Process p in procs) { try { p.Dispose(); } catch { } }
                }
            }
            return false;
        }

        /// <summary>
        /// Outcome of one run. Ok and Skipped are separate because a failure leaves both false, and
        /// ToString reports that as FAIL.
        /// </summary>
        public sealed class Result
        {
            public bool   Ok, Skipped;
            public int    TintsWritten, TintsAlready, FlagsWritten, FlagsAlready;
            public long   Art2Growth, ArtGrowth, Ms;
            public string Reason = "";
            public override string ToString()
            {
                // Ok wins over Skipped, so a result that is neither prints FAIL, followed by the
                // counters and the reason when there is one.
                return (Ok ? "PASS" : (Skipped ? "SKIPPED" : "FAIL"))
                    + " build=" + Build + " tints written=" + TintsWritten + " already=" + TintsAlready
                    + " flags written=" + FlagsWritten + " already=" + FlagsAlready
                    + " art2 +" + Art2Growth + "B art +" + ArtGrowth + "B " + Ms + "ms"
                    + (Reason.Length > 0 ? " (" + Reason + ")" : "");
            }
        }

        // callbacks: info = status, warn = warnings; warRunning() = WAR up (null -> DefaultWarRunning)
        public static Result Run(string gameRoot, string payloadDir, string launcherDir,
            Action<string> info, Action<string> warn, Func<bool> warRunning)
        {
            var r = new Result();
            var sw = Stopwatch.StartNew();
            // Wraps the callbacks so every message gets the "mask dye: " prefix and an exception
            // thrown by a caller's logger cannot abort the inject.
            Action<string> I = delegate(string m) { try { if (info != null) info("mask dye: " + m); } catch { } };
            Action<string> W = delegate(string m) { try { if (warn != null) warn("mask dye: " + m); } catch { } };
            // A null warRunning falls back to DefaultWarRunning, so Inject can always call it
            // without a null check.
            try { Inject(gameRoot, payloadDir, launcherDir, I, W, warRunning ?? new Func<bool>(DefaultWarRunning), r); }
            catch (Exception ex)
            {
                // tints are written into art2 BEFORE any figleaf touch, so a late
                // throw here leaves at most a grown art2 (wasted bytes) with figleaf untouched
                r.Ok = false; r.Reason = "exception " + ex.GetType().Name + ": " + ex.Message;
                W(r.Reason + " - Play continues; files stay consistent (MFT repoint is the last write)");
            }
            // The elapsed time is taken after the catch, so it also covers failed runs.
            r.Ms = sw.ElapsedMilliseconds;
            // The stamp is written only on Ok; skipped and failed runs leave any earlier stamp as
            // it is.
            if (r.Ok) WriteStamp(gameRoot, r, W);
            (r.Ok || r.Skipped ? I : W)("RESULT " + r);
            return r;
        }

        /// <summary>
        /// Marks the result as skipped rather than failed, which keeps Ok false and so prevents a
        /// stamp from being written.
        /// </summary>
        private static void Skip(Result r, Action<string> I, string why)
        { r.Skipped = true; r.Reason = why; I("skip - " + why); }

        private static void Inject(string gameRoot, string payloadDir, string launcherDir,
            Action<string> I, Action<string> W, Func<bool> warRunning, Result r)
        {
            I("BEGIN build=" + Build + " gameRoot=" + gameRoot);
            if (string.IsNullOrEmpty(gameRoot) || !Directory.Exists(gameRoot))
            { Skip(r, I, "no game folder"); return; }
            // A null or empty launcherDir is passed over, so only the game root is checked for the
            // skip flag in that case.
            foreach (string d in new[] { gameRoot, launcherDir })
                if (!string.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, SkipFlagFileName)))
                { Skip(r, I, SkipFlagFileName + " in " + d); return; }
            // Checked before any archive is opened; it is checked again right before each write
            // below.
            if (warRunning()) { Skip(r, I, "WAR is running - close it and press Play again"); return; }
            string art = Path.Combine(gameRoot, "art.myp"), art2 = Path.Combine(gameRoot, "art2.myp");
            if (!File.Exists(art) || !File.Exists(art2)) { Skip(r, I, "art.myp/art2.myp missing"); return; }

            // 1) payload tints: checksum-verified stock dye docs
            var tints = new List<KeyValuePair<long, byte[]>>();
            for (int i = 0; i < Figs.Length; i++)
            {
                // A null payloadDir becomes "", so the file name is resolved against the current
                // directory.
                string p = Path.Combine(payloadDir ?? "", Figs[i] + "_tint_01.tint");
                if (!File.Exists(p)) { Skip(r, I, "payload missing " + p); return; }
                byte[] d = File.ReadAllBytes(p);
                // Sha returns uppercase hex, and the comparison ignores case. Any missing or
                // altered payload skips the whole run before anything is written.
                if (!string.Equals(Sha(d), PayloadSha[i], StringComparison.OrdinalIgnoreCase))
                { Skip(r, I, "payload checksum mismatch " + p); return; }
                // Each payload is stored under its archive key so the art2 passes can look it up
                // directly.
                tints.Add(new KeyValuePair<long, byte[]>(WarZoneLib.MYP.HashWAR(TintName(Figs[i])), d));
            }
            // 2) disk space
            try
            {
                // Any failure to query the drive is ignored and the run continues. The limit
                // applies only when the drive reports ready.
                var drv = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameRoot)));
                if (drv.IsReady && drv.AvailableFreeSpace < MinFreeBytes)
                { Skip(r, I, "less than 64 MB free on " + drv.Name); return; }
            }
            catch { }
            // Taken before any write so Art2Growth can be computed after the readback.
            long art2Length = new FileInfo(art2).Length;

            // 3) art2: write anything missing, then read back and check the index
            var pending = new List<KeyValuePair<long, byte[]>>();
            int art2Count;
            Dictionary<long, ulong> art2Offsets;
            // Read-only pass that snapshots the index offsets and count, then sorts each tint into
            // already present or pending.
            using (var fs = new FileStream(art2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var m = new WarZoneLib.MYP(WarZoneLib.MythicPackage.ART2, fs);
                art2Offsets = Offsets(m);
                art2Count = m.Enteries.Count;
                foreach (var kv in tints)
                {
                    WarZoneLib.MYP.MFTEntry e;
                    // A tint counts as present only if its entry exists, has Compressed == 1 and
                    // decompresses to exactly the payload bytes; anything else is rewritten.
                    if (m.Enteries.TryGetValue(kv.Key, out e) && e.Compressed == 1 && Equal(m.ReadFile(e), kv.Value))
                        r.TintsAlready++;
                    else
                        pending.Add(kv);
                }
            }
            // Counts keys that were absent before writing, so the readback can expect the entry
            // count to grow by exactly that number.
            int newEnt = 0;
            if (pending.Count > 0)
            {
                if (warRunning()) { Skip(r, I, "WAR started - nothing written"); return; }
                // Opened for writing with FileShare.Read, so no other writer can open art2 while
                // the tints are written.
                using (var fs = new FileStream(art2, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    var m = new WarZoneLib.MYP(WarZoneLib.MythicPackage.ART2, fs);
                    WarZoneLib.MYP.MFTEntry donor;
                    // The donor is the mask_hall_bl_01 entry as it was before this loop. If it is
                    // absent, the run fails with nothing written.
                    if (!m.Enteries.TryGetValue(WarZoneLib.MYP.HashWAR(TintName("mask_hall_bl_01")), out donor))
                    { r.Reason = "donor tint missing in art2.myp - nothing written"; W(r.Reason); return; }
                    foreach (var kv in pending)
                    {
                        bool had = m.Enteries.ContainsKey(kv.Key);
                        // A failed write returns immediately; tints written earlier in the loop
                        // stay in art2 and are reported as a failure.
                        if (!m.WriteCompressedAssetWithDonorHeader(kv.Key, kv.Value, donor))
                        { r.Reason = "art2 write failed " + kv.Key.ToString("X16"); W(r.Reason); return; }
                        if (!had) newEnt++;
                        r.TintsWritten++;
                    }
                }
            }
            // Fresh open after the write, so the checks see what is actually on disk.
            using (var fs = new FileStream(art2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var m = new WarZoneLib.MYP(WarZoneLib.MythicPackage.ART2, fs);
                var wanted = new HashSet<long>();
                foreach (var kv in tints)
                {
                    wanted.Add(kv.Key);
                    WarZoneLib.MYP.MFTEntry e;
                    if (!m.Enteries.TryGetValue(kv.Key, out e) || e.Compressed != 1 || !Equal(m.ReadFile(e), kv.Value))
                    { r.Reason = "art2 readback FAIL " + kv.Key.ToString("X16"); W(r.Reason); return; }
                }
                // Counts snapshot entries, other than the nine tint keys, that disappeared or now
                // have a different offset.
                int moved = 0;
                foreach (var kv in art2Offsets)
                {
                    if (wanted.Contains(kv.Key)) continue;
                    WarZoneLib.MYP.MFTEntry e;
                    if (!m.Enteries.TryGetValue(kv.Key, out e) || e.Offset != kv.Value) moved++;
                }
                // Example: 1000 entries before, with 2 of the pending tints new, means the count
                // must now be 1002.
                if (moved != 0 || m.Enteries.Count != art2Count + newEnt)
                { r.Reason = "art2 index check FAIL moved=" + moved + " count " + art2Count + "->" + m.Enteries.Count; W(r.Reason); return; }
            }
            // This is zero when every tint was already present, because art2 was not opened for
            // writing.
            r.Art2Growth = new FileInfo(art2).Length - art2Length;
            I("art2.myp tints OK written=" + r.TintsWritten + " already=" + r.TintsAlready + " +" + r.Art2Growth + "B");

            // 4) art.myp: read figleaf, locate the records by name+fields,
            //    flag=3 on all 9, rewrite compressed with the entry's own header
            long artLength = new FileInfo(art).Length;
            var figleafHash = WarZoneLib.MYP.HashWAR(FigleafName);
            byte[] plain; Dictionary<long, ulong> artOffsets; int artCount;
            // Read-only pass: decompress figleaf.db and snapshot the art index the same way as for
            // art2.
            using (var fs = new FileStream(art, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var m = new WarZoneLib.MYP(WarZoneLib.MythicPackage.ART, fs);
                WarZoneLib.MYP.MFTEntry fe;
                if (!m.Enteries.TryGetValue(figleafHash, out fe)) { r.Reason = "figleaf.db missing in art.myp"; W(r.Reason); return; }
                plain = m.ReadFile(fe);
                artOffsets = Offsets(m);
                artCount = m.Enteries.Count;
            }
            string fsha = Sha(plain);
            Dictionary<string, int> attrs;
            // Any format problem in Locate becomes a failure here, after art2 has been written and
            // before art is touched.
            try { attrs = Locate(plain); }
            catch (Exception ex) { r.Reason = "figleaf locate failed (" + ex.Message + ") sha=" + fsha.Substring(0, 8) + " - tints kept, flags not set"; W(r.Reason); return; }
            // Edits go into a copy so plain keeps the original bytes for reading the current flag
            // values.
            var mod = (byte[])plain.Clone();
            var flagTouched = new HashSet<int>();
            foreach (string f in Figs)
            {
                byte cur = plain[attrs[f]];
                // A flag that is already 3 is counted and left alone. Values 0 to 2 are set to 3,
                // and any value above 3 aborts before art.myp is opened for writing.
                if (cur == 3) { r.FlagsAlready++; continue; }
                if (cur > 3) { r.Reason = "unexpected flag " + cur + " for " + f + " - nothing written to art.myp"; W(r.Reason); return; }
                mod[attrs[f]] = 3;
                flagTouched.Add(attrs[f]);
            }
            // When all nine flags are already 3, art.myp is not rewritten.
            if (flagTouched.Count > 0)
            {
                // The figleaf hash is the one computed on the original decompressed bytes.
                if (fsha != StockFigleafSha)
                    W("figleaf.db is not the stock build (" + fsha.Substring(0, 8) + ") - patching located records only");
                if (warRunning()) { Skip(r, I, "WAR started - art.myp not written (tints kept)"); return; }
                using (var fs = new FileStream(art, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    var m = new WarZoneLib.MYP(WarZoneLib.MythicPackage.ART, fs);
                    // The figleaf entry serves as its own donor, so the rewritten asset keeps its
                    // existing header.
                    if (!m.WriteCompressedAssetWithDonorHeader(figleafHash, mod, m.Enteries[figleafHash]))
                    { r.Reason = "art.myp figleaf write failed"; W(r.Reason); return; }
                }
                // Set right after a successful write, so a later readback failure still reports
                // how many flags were written.
                r.FlagsWritten = flagTouched.Count;
                using (var fs = new FileStream(art, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var m = new WarZoneLib.MYP(WarZoneLib.MythicPackage.ART, fs);
                    var e = m.Enteries[figleafHash];
                    // Compares the readback with the modified bytes, not the original, so a
                    // rewrite that did not apply shows as a failure.
                    if (e.Compressed != 1 || !Equal(m.ReadFile(e), mod))
                    { r.Reason = "art.myp figleaf readback FAIL"; W(r.Reason); return; }
                    int moved = 0;
                    foreach (var kv in artOffsets)
                    {
                        // The figleaf entry is exempt because rewriting it can move it; no entry
                        // is added, so the count must stay at artCount.
                        if (kv.Key == figleafHash) continue;
                        WarZoneLib.MYP.MFTEntry e2;
                        if (!m.Enteries.TryGetValue(kv.Key, out e2) || e2.Offset != kv.Value) moved++;
                    }
                    if (moved != 0 || m.Enteries.Count != artCount) { r.Reason = "art.myp index check FAIL moved=" + moved; W(r.Reason); return; }
                }
            }
            r.ArtGrowth = new FileInfo(art).Length - artLength;
            I("art.myp figleaf flags OK written=" + r.FlagsWritten + " already=" + r.FlagsAlready + " +" + r.ArtGrowth + "B");
            // Reached only when every step above completed without returning early.
            r.Ok = true;
        }

        // --- locate the 9 mask decal records in the v32 figleaf structure ---
        // header: magic(u32 at 0) v32(u32 at 4) fileLen(u32 at 8) nameCount(u32 at 12) nameOff(u32 at 16)
        // name table entries: asciiz name starting 5 bytes in, next entry 2 bytes after the terminator
        // decal table: count(i32 at 72) offset(i32 at 76) size(i32 at 80 = count*60); 60-byte
        // records: recordSig u32 @0 == 1179415662, .png name id @12, @28 == uint.MaxValue,
        // _tint_01.png name id @44 -> flag at byte 9
        private static Dictionary<string, int> Locate(byte[] d)
        {
            // Requires at least 96 bytes, the expected magic value at 0, version 32 at 4, and a
            // stored length at 8 that equals the array length.
            if (d == null || d.Length < 96 || BitConverter.ToUInt32(d, 0) != 1179411554u
                || BitConverter.ToUInt32(d, 4) != 32 || BitConverter.ToUInt32(d, 8) != (uint)d.Length)
                throw new InvalidDataException("not a v32 figleaf.db");
            uint nc = BitConverter.ToUInt32(d, 12);
            int off = (int)BitConverter.ToUInt32(d, 16);
            var names = new HashSet<string>();
            foreach (string f in Figs) { names.Add(f + ".png"); names.Add(f + "_tint_01.png"); }
            var hits = new Dictionary<string, List<uint>>();
            // A name id is its position in the name table, so index i is the id that decal records
            // refer to. A name can appear more than once, which is why each name keeps a list of
            // ids.
            for (uint i = 0; i < nc; i++)
            {
                // A name with no terminator throws; Inject catches that and reports it as a locate
                // failure.
                int term = Array.IndexOf(d, (byte)0, off + 5);
                if (term < 0) throw new InvalidDataException("name table truncated");
                string s = Encoding.ASCII.GetString(d, off + 5, term - off - 5);
                if (names.Contains(s))
                {
                    List<uint> ids;
                    if (!hits.TryGetValue(s, out ids)) hits[s] = ids = new List<uint>();
                    ids.Add(i);
                }
                // Example: an entry at off 100 with name "ab" has the name at 105 to 106 and the
                // terminator at 107, so the next entry starts at 109.
                off = term + 2;
            }
            int cnt = BitConverter.ToInt32(d, 72), dof = BitConverter.ToInt32(d, 76), dsz = BitConverter.ToInt32(d, 80);
            // Example: 10 records need dsz 600, and dof + 600 must not run past the end of the
            // data.
            if (dsz != cnt * 60 || dof < 0 || (long)dof + dsz > d.Length)
                throw new InvalidDataException("decal table descriptor mismatch");
            var attrs = new Dictionary<string, int>();
            foreach (string f in Figs)
            {
                List<uint> pngIds, tintIds;
                // Both the .png name and the _tint_01.png name must be in the name table, or
                // Locate throws for that mask.
                if (!hits.TryGetValue(f + ".png", out pngIds) || !hits.TryGetValue(f + "_tint_01.png", out tintIds))
                    throw new InvalidDataException("names not found for " + f);
                int attr = -1, matches = 0;
                // A record matches only if the signature, the .png id at 12, the all-ones field at
                // 28 and the tint id at 44 all agree.
                for (int i = 0; i < cnt; i++)
                {
                    int o = dof + i * 60;
                    if (BitConverter.ToUInt32(d, o) != 1179415662u || !pngIds.Contains(BitConverter.ToUInt32(d, o + 12))
                        || BitConverter.ToUInt32(d, o + 28) != 0xFFFFFFFFu || !tintIds.Contains(BitConverter.ToUInt32(d, o + 44)))
                        continue;
                    // Example: with dof 1000, record 3 starts at 1180, so its flag is at 1189.
                    attr = o + 9; matches++;
                }
                // Zero matches or more than one match both throw, so the caller never patches an
                // ambiguous record.
                if (matches != 1) throw new InvalidDataException("expected 1 decal record for " + f + ", found " + matches);
                attrs[f] = attr;
            }
            return attrs;
        }

        /// <summary>
        /// Snapshot of key to offset, used after a rewrite to detect entries that moved.
        /// </summary>
        private static Dictionary<long, ulong> Offsets(WarZoneLib.MYP m)
        {
            var o = new Dictionary<long, ulong>(m.Enteries.Count);
            foreach (var kv in m.Enteries) o[kv.Key] = kv.Value.Offset;
            return o;
        }
        private static bool Equal(byte[] a, byte[] b)
        {
            // A null on either side counts as not equal, including when both are null.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        private static string Sha(byte[] b)
        {
            // Returns the SHA-256 as 64 uppercase hex characters with no separators.
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "");
        }
        private static void WriteStamp(string gameRoot, Result r, Action<string> W)
        {
            // The stamp is informational; a write failure only logs a warning and the run stays
            // Ok.
            try
            {
                File.WriteAllText(Path.Combine(gameRoot, StampFileName),
                    "# AlmeNia mask dye inject stamp (informational; every Play re-verifies)\r\n"
                    + "MaskDyeBuild=" + Build + "\r\n"
                    + "Tints=" + Figs.Length + " written=" + r.TintsWritten + " already=" + r.TintsAlready + "\r\n"
                    + "Flags=" + Figs.Length + " written=" + r.FlagsWritten + " already=" + r.FlagsAlready + "\r\n"
                    + "WrittenUtc=" + DateTime.UtcNow.ToString("o") + "\r\n");
            }
            catch (Exception ex) { W("could not write " + StampFileName + ": " + ex.Message); }
        }
    }
}
