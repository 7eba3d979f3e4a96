/*
 * Reads each JSON manifest and either points chosen entries of a package archive at new payloads
 * or puts their original index records back. To patch, it appends a copy of the entry's header
 * plus zlib-wrapped compressed data at the end of the file, then overwrites that entry's 34-byte
 * index record to point at it. Before each record write, a per-manifest sidecar JSON saves the old
 * record, so a later run can settle a write that was cut short. Each decision starts by sorting
 * every listed entry into stock, patched, oldrev, other or missing. Restoring rewrites the saved
 * original records, checks content hashes, and cuts the file back when nothing reaches past its
 * clean length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using WarZoneLib;

namespace Launcher
{
    // Applies or reverts the zone patches held in world.myp, one manifest at a time.
    // Safety steps: lock check, per-manifest sidecar BEFORE any write, data appended
    // before its MFT record is written, post-write read-back classification, recovery
    // of an interrupted write from the recorded MFT record, and truncation to the
    // original file length only when the appended data is provably unreachable.
    // Never launches WAR.exe.
    public static class WorldZonePatch
    {
        /// <summary>
        /// Written into new sidecars and logged at the start of each run.
        /// </summary>
        public const string Build = "20261003-worldzone-v1";

        // MFT record layout: offset(8) headerSize(4) comp(4) unc(4) hash(8) crc(4)
        // compressed(1) unk1(1) -> 34 bytes, file extent = HeaderSize + CompressedSize.
        const int RecordSize = 34;
        /// <summary>
        /// Cap of 64 MiB (67,108,864 bytes) on the sizes ClassifyOne will read and hash; a larger
        /// compressed or uncompressed size is classed other without reading the entry.
        /// </summary>
        const long MaxEntryBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Outcome of one manifest; Before and After join the per-entry classes in manifest order,
        /// e.g. "stock,oldrev".
        /// </summary>
        public sealed class Result
        {
            public string Id = "";
            public string Status = ""; // Patched | UpToDate | Restored | LeftAlone | BadPayload |
                                        // Locked | WarRunning | Failed
            public string Detail = "";
            public string Before = "";
            public string After = "";
            /// <summary>
            /// Filled through the log closure in Run, which prefixes each line with the manifest
            /// id.
            /// </summary>
            public List<string> Log = new List<string>();
            public override string ToString()
            {
                return "world zone patch " + Id + ": " + Status + " before=" + Before
                     + " after=" + After + (Detail.Length > 0 ? " - " + Detail : "");
            }
        }

        /// <summary>
        /// One archive entry; property names are the JSON keys, matched by name by
        /// JavaScriptSerializer. hash is a decimal long, sha256 covers the uncompressed payload,
        /// and the orig_* values are the stock fingerprint.
        /// </summary>
        public class PatchEntry
        {
            public string name { get; set; }
            public string local { get; set; }
            public string hash { get; set; }
            public string sha256 { get; set; }
            public long size { get; set; }
            public long orig_offset { get; set; }
            public long orig_comp { get; set; }
            public long orig_unc { get; set; }
            public long orig_crc { get; set; }
            /// <summary>
            /// Expected file offset of the entry's record; a restore refuses to write when the live
            /// slot is elsewhere.
            /// </summary>
            public long mft_offset { get; set; }
            /// <summary>
            /// Hex of the stock 34-byte record; it must decode to exactly 34 bytes and agree with
            /// the orig_* fingerprint, or the manifest is rejected.
            /// </summary>
            public string orig_record { get; set; }
            public string orig_sha256 { get; set; }
            public List<string> prior_sha256 { get; set; }
        }

        /// <summary>
        /// target must be "patched" or "stock" after trimming and lower-casing; stock_length is the
        /// fallback cut length when the sidecar has no clean_length.
        /// </summary>
        public class PatchManifest
        {
            public string id { get; set; }
            public string rev { get; set; }
            public string target { get; set; }
            public string archive { get; set; }
            public long stock_length { get; set; }
            public List<PatchEntry> files { get; set; }
        }

        /// <summary>
        /// One record write in flight: the entry hash as a decimal string, the record offset, the
        /// record bytes as hex before the write, and the file length before the append.
        /// </summary>
        public class Pending
        {
            public string hash { get; set; }
            public long mft_offset { get; set; }
            public string before_record { get; set; }
            public long length_before { get; set; }
        }

        /// <summary>
        /// Stored per manifest id at "&lt;archive&gt;.zonepatch-&lt;id&gt;.json". applied and
        /// updated are set by a successful patch, and a successful stock run deletes the file.
        /// </summary>
        public class Sidecar
        {
            public string id { get; set; }
            public string build { get; set; }
            public long clean_length { get; set; }
            public string applied { get; set; }
            public string updated { get; set; }
            public Pending pending { get; set; }
        }

        // Failpoint names: after-append (header+data written, MFT record untouched),
        // after-record (one record committed), mid-record (17 of 34 bytes written).
        public static string TestFailPoint = null;
        // Test seam: force the WAR-running check. null means check real processes.
        public static bool? TestWarRunning = null;

        /// <summary>
        /// Returns one Result per *.json in the ZonePatches folder; a missing folder or a listing
        /// error gives an empty list.
        /// </summary>
        public static List<Result> RunAll(string gameRoot, string launcherDir)
        {
            var results = new List<Result>();
            string dir = Path.Combine(launcherDir ?? "", "ZonePatches");
            if (!Directory.Exists(dir)) return results;
            string[] manifests;
            try { manifests = Directory.GetFiles(dir, "*.json"); }
            catch { return results; }
            // Ordinal, case-insensitive order, so "01-a.json" runs before "02-b.json" and each
            // later manifest sees the archive as the earlier ones left it.
            Array.Sort(manifests, StringComparer.OrdinalIgnoreCase);
            foreach (string mf in manifests) results.Add(Run(gameRoot, mf));
            return results;
        }

        public static Result Run(string gameRoot, string manifestPath)
        {
            var r = new Result();
            // Until the manifest id is known, the prefix is the manifest file name without its
            // extension.
            Action<string> log = m => r.Log.Add("world zone patch " +
                (r.Id.Length > 0 ? r.Id : Path.GetFileNameWithoutExtension(manifestPath)) + ": " + m);
            try
            {
                var ser = new JavaScriptSerializer();
                PatchManifest m = ser.Deserialize<PatchManifest>(File.ReadAllText(manifestPath));
                // Only a non-empty id and at least one file entry pass; a null result from an
                // empty JSON file is caught here too.
                if (m == null || string.IsNullOrEmpty(m.id) || m.files == null || m.files.Count == 0)
                    return Fail(r, log, "BadPayload", "manifest is empty or has no id/files");
                r.Id = m.id;
                string target = (m.target ?? "").Trim().ToLowerInvariant();
                if (target != "patched" && target != "stock")
                    return Fail(r, log, "BadPayload", "manifest target must be patched or stock, got '" + m.target + "'");
                // Rejecting separators and drive colons keeps the archive directly inside
                // gameRoot.
                string archiveName = string.IsNullOrEmpty(m.archive) ? "world.myp" : m.archive;
                if (archiveName.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
                    return Fail(r, log, "BadPayload", "archive must be a plain file name");
                string path = Path.Combine(gameRoot, archiveName);
                log("build " + Build + ", rev " + m.rev + ", target " + target + ", archive " + path);

                bool warRunning;
                if (TestWarRunning != null) warRunning = TestWarRunning.Value;
                else warRunning = IsWarRunning();
                if (warRunning)
                    return Fail(r, log, "WarRunning", "Warhammer is running - world.myp left unchanged (close WAR and Play again)");
                if (!File.Exists(path))
                    return Fail(r, log, "Failed", archiveName + " not found");

                // All entries are checked before the archive is opened, so a bad entry fails with
                // no write. A non-numeric hash makes long.Parse throw, and the outer catch reports
                // that as Failed.
                int n = m.files.Count;
                long[] hashes = new long[n];
                byte[][] payload = new byte[n][];
                byte[][] origRec = new byte[n][];
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
                for (int i = 0; i < n; i++)
                {
                    PatchEntry f = m.files[i];
                    hashes[i] = long.Parse(f.hash);
                    // Hex returns an empty array for null or odd-length text, which then fails the
                    // 34-byte length test.
                    origRec[i] = Hex(f.orig_record);
                    if (origRec[i].Length != RecordSize || !RecordMatchesStock(origRec[i], f, hashes[i]))
                        return Fail(r, log, "BadPayload", f.name + ": orig_record does not match its stock fingerprint");
                    if (target == "patched")
                    {
                        // Payload paths are relative to the manifest's own folder; only the
                        // patched target needs them.
                        string lp = Path.Combine(baseDir, f.local ?? "");
                        if (string.IsNullOrEmpty(f.local) || !File.Exists(lp))
                            return Fail(r, log, "BadPayload", "payload file missing: " + f.local);
                        payload[i] = File.ReadAllBytes(lp);
                        if (!Sha(payload[i]).Equals(f.sha256, StringComparison.OrdinalIgnoreCase))
                            return Fail(r, log, "BadPayload", "payload " + f.local + " sha256 mismatch");
                    }
                }

                FileStream fs;
                // The exclusive open makes a sharing violation surface as IOException (Locked).
                // UnauthorizedAccessException is not an IOException, so it has its own catch.
                try { fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch (UnauthorizedAccessException ex) { return Fail(r, log, "Locked", "no write access to " + archiveName + " (" + ex.Message + ")"); }
                catch (IOException ex) { return Fail(r, log, "Locked", archiveName + " is in use (" + ex.Message + ")"); }

                using (fs)
                {
                    string sidePath = path + ".zonepatch-" + m.id + ".json";
                    Sidecar side = LoadSidecar(sidePath, log);

                    // Recover a write the previous run left open before doing anything else.
                    if (side != null && side.pending != null)
                        Recover(fs, m, hashes, payload, side, sidePath, log);

                    // Parsed only after recovery, so classification sees the record Recover
                    // settled on.
                    MYP myp = OpenMyp(fs);
                    string[] cls = Classify(myp, m, hashes);
                    r.Before = string.Join(",", cls);
                    log("before: " + r.Before + " (length " + fs.Length + ")");

                    // oldrev counts as known, so only other or missing stops the run before any
                    // write.
                    foreach (string c in cls)
                        if (c == "other" || c == "missing")
                        {
                            r.After = r.Before;
                            return Fail(r, log, "LeftAlone", "zone entries are not stock or a known rev - world.myp not touched");
                        }

                    if (target == "patched")
                    {
                        if (Array.TrueForAll(cls, s => s == "patched")) { r.Status = "UpToDate"; r.After = r.Before; log("already " + m.rev + " - nothing to do"); return r; }
                        if (side == null)
                            side = new Sidecar
                            {
                                id = m.id,
                                build = Build,
                                // All-stock is a clean layout for recovery: nothing of ours
                                // precedes it. Any non-stock entry means the un-recorded original
                                // layout is unknown, so it stays 0 and recovery will not cut.
                                clean_length = Array.TrueForAll(cls, s => s == "stock") ? fs.Length : 0L
                            };

                        // Offset and old bytes of each record this run overwrites; on a failure
                        // they are written back newest first.
                        var before34 = new List<KeyValuePair<long, byte[]>>();
                        try
                        {
                            for (int i = 0; i < n; i++)
                            {
                                // Entries already at this revision are skipped, e.g. classes
                                // "patched,oldrev" rewrite only the second entry.
                                if (cls[i] == "patched") continue;
                                MYP.MFTEntry e = myp.Enteries[hashes[i]];
                                byte[] beforeRec = ReadRecord(fs, e.MFTEntryOffset);
                                // The entry's existing file header is copied ahead of the new
                                // data, so the new record's HeaderSize is hdr.Length.
                                byte[] hdr = myp.ReadFileHeader(hashes[i]);
                                if (hdr == null || hdr.Length == 0)
                                    throw new InvalidDataException(m.files[i].name + ": donor header missing");
                                byte[] comp = Deflate(payload[i]);
                                uint comp32 = (uint)comp.Length, unc32 = (uint)payload[i].Length;
                                uint hdr32 = (uint)hdr.Length;

                                // The sidecar is saved before the archive changes. A stop after
                                // the append leaves the record untouched, and Recover then finds
                                // it unchanged.
                                side.pending = new Pending { hash = hashes[i].ToString(), mft_offset = e.MFTEntryOffset,
                                    before_record = ToHex(beforeRec), length_before = fs.Length };
                                SaveSidecar(sidePath, side);

                                // 1. header + compressed data, appended at the current end of file.
                                long appendAt = fs.Length;
                                fs.Position = appendAt;
                                fs.Write(hdr, 0, hdr.Length);
                                fs.WriteByte(0x78); fs.WriteByte(0x9C); // zlib magic around raw deflate
                                fs.Write(comp, 0, comp.Length);
                                fs.Flush(true);
                                // A stop here leaves unreferenced bytes past the old end of file;
                                // the record still points at the old data.
                                FailPoint("after-append", i);

                                // 2. the 34-byte record. Data before record.
                                byte[] rec = BuildRecord((ulong)appendAt, hdr32, comp32 + 2, unc32, hashes[i],
                                    WarZoneLib.CRC32.ComputeChecksum(comp), 1, e.Unk1);

                                // The record built above points at appendAt, with a compressed
                                // size of comp32 + 2 to cover the two zlib bytes (1000 deflate
                                // bytes become 1002). The CRC covers only the deflate bytes, and
                                // Unk1 is copied. The old record is queued before the write, so a
                                // torn write is rolled back as well.
                                before34.Add(new KeyValuePair<long, byte[]>(e.MFTEntryOffset, beforeRec));
                                fs.Position = e.MFTEntryOffset;
                                // The test path writes half the record and throws; the rethrow
                                // below skips rollback, so the torn record is left for Recover.
                                if (TestFailPoint == "mid-record:" + i)
                                {
                                    fs.Write(rec, 0, 17);
                                    fs.Flush(true);
                                    throw new IOException("test failpoint mid-record:" + i);
                                }
                                fs.Write(rec, 0, RecordSize);
                                fs.Flush(true);
                                // Pending is cleared after each completed record, so at most one
                                // record is pending at a time.
                                side.pending = null;
                                SaveSidecar(sidePath, side);
                                log("wrote " + m.files[i].name + " (" + payload[i].Length + " bytes, was " + cls[i] + ")");
                                FailPoint("after-record", i);
                            }

                            // Reparses the whole archive so the read-back goes through the same
                            // parser as the next run.
                            string[] afterCls = Classify(OpenMyp(fs), m, hashes);
                            r.After = string.Join(",", afterCls);
                            if (!Array.TrueForAll(afterCls, s => s == "patched"))
                            {
                                // Only records are restored; the appended data stays in the file
                                // unreferenced.
                                for (int i = before34.Count - 1; i >= 0; i--)
                                    WriteRecord(fs, before34[i].Key, before34[i].Value);
                                r.After = string.Join(",", Classify(OpenMyp(fs), m, hashes));
                                return Fail(r, log, "Failed", "read-back failed (" + string.Join(",", afterCls) + ") - previous records restored");
                            }
                            // The sidecar records which rev was applied and when; its clean_length
                            // is left untouched.
                            side.applied = m.rev;
                            side.updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            side.pending = null;
                            SaveSidecar(sidePath, side);
                            r.Status = "Patched";
                            log("patched to " + m.rev + " (length " + fs.Length + ")");
                            return r;
                        }
                        catch (Exception ex)
                        {
                            // Test failpoint exceptions skip rollback, mimicking a process that
                            // stopped mid-write; the outer catch rethrows them too.
                            if (TestFailPoint != null && ex.Message.StartsWith("test failpoint"))
                                throw;
                            // Data committed before its record is harmless (unreferenced); the
                            // record is always written after its data, so restoring the previous
                            // records leaves a consistent archive.
                            for (int i = before34.Count - 1; i >= 0; i--)
                            {
                                try { WriteRecord(fs, before34[i].Key, before34[i].Value); }
                                catch { }
                            }
                            // A pending record left here means the failure came after its sidecar
                            // save. If it is also in before34, the same bytes are written twice.
                            if (side != null && side.pending != null)
                            {
                                try { WriteRecord(fs, side.pending.mft_offset, Hex(side.pending.before_record)); side.pending = null; SaveSidecar(sidePath, side); }
                                catch { }
                            }
                            // The outer catch turns this into a Failed result with the exception
                            // type and message.
                            throw;
                        }
                    }

                    // target == stock
                    if (!Array.TrueForAll(cls, s => s == "stock"))
                    {
                        // Each non-stock entry gets its saved stock record, with a pending entry
                        // saved around the write as in patching.
                        for (int i = 0; i < n; i++)
                        {
                            if (cls[i] == "stock") continue;
                            MYP.MFTEntry e = myp.Enteries[hashes[i]];
                            // A moved slot stops the loop; entries handled earlier in it keep
                            // their restored records.
                            if (e.MFTEntryOffset != m.files[i].mft_offset)
                                return Fail(r, log, "LeftAlone", m.files[i].name + ": MFT slot moved - not restoring");
                            byte[] beforeRec = ReadRecord(fs, e.MFTEntryOffset);
                            if (side == null) side = new Sidecar { id = m.id, build = Build };
                            side.pending = new Pending { hash = hashes[i].ToString(), mft_offset = e.MFTEntryOffset,
                                before_record = ToHex(beforeRec), length_before = fs.Length };
                            SaveSidecar(sidePath, side);
                            // origRec was checked against the stock fingerprint before the archive
                            // was opened.
                            WriteRecord(fs, e.MFTEntryOffset, origRec[i]);
                            side.pending = null;
                            SaveSidecar(sidePath, side);
                            log("restored stock record " + m.files[i].name + " (was " + cls[i] + ")");
                        }
                    }
                    // Read back, then cut only if the MFT provably no longer reaches the appended data.
                    MYP after = OpenMyp(fs);
                    // Stock is judged by record fields alone, so the content is also hashed
                    // against orig_sha256 before any cut.
                    string[] afterC = Classify(after, m, hashes);
                    for (int i = 0; i < n; i++)
                        if (afterC[i] != "stock" || !Sha(after.ReadFile(after.Enteries[hashes[i]]))
                                .Equals(m.files[i].orig_sha256, StringComparison.OrdinalIgnoreCase))
                            return Fail(r, log, "Failed", m.files[i].name + ": stock read-back failed (" + afterC[i] + ")");

                    // Example: a sidecar with clean_length 0 falls back to stock_length; if both
                    // are 0, nothing is cut.
                    long cleanLen = side != null && side.clean_length > 0 ? side.clean_length : m.stock_length;
                    // The highest byte any table or entry still reaches.
                    long used = MaxEnd(after);
                    // Example: length 120,000,000, clean 100,000,000, data ending at 99,999,000
                    // gives a cut; one entry ending at 100,500,000 keeps the full length.
                    if (cleanLen > 0 && fs.Length > cleanLen && used <= cleanLen)
                    {
                        fs.SetLength(cleanLen);
                        fs.Flush(true);
                        log("truncated appended patch data to " + cleanLen + " bytes");
                    }
                    else if (fs.Length != cleanLen)
                        log("length kept at " + fs.Length + " (archive data ends at " + used + ", original length " + cleanLen + ")");

                    // Classified again after any cut, so After shows the archive as it is left.
                    r.After = string.Join(",", Classify(OpenMyp(fs), m, hashes));
                    bool changed = r.Before != r.After;
                    // A failed delete is ignored; the next run then loads the leftover sidecar.
                    try { if (File.Exists(sidePath)) File.Delete(sidePath); } catch { }
                    // The class strings decide this: a run that only cut appended bytes reports
                    // UpToDate.
                    r.Status = changed ? "Restored" : "UpToDate";
                    log(changed ? "back to stock" : "already stock");
                    return r;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including a rethrow from the patch branch, becomes a Failed
                // result.
                if (TestFailPoint != null && ex.Message.StartsWith("test failpoint")) throw;
                return Fail(r, log, "Failed", ex.GetType().Name + ": " + ex.Message);
            }
        }

        static MYP OpenMyp(FileStream fs)
        {
            // Earlier steps leave Position wherever they last read or wrote, so the parse starts
            // again at 0.
            fs.Position = 0;
            return new MYP(WarZoneLib.MythicPackage.WORLD, fs);
        }

        static Result Fail(Result r, Action<string> log, string status, string detail)
        {
            // Returns the same Result so callers can write return Fail(...).
            r.Status = status; r.Detail = detail; log(status + ": " + detail);
            return r;
        }

        static void FailPoint(string name, int i)
        {
            // Throws only when TestFailPoint equals "name:index", e.g. "after-append:1" on the
            // second entry.
            if (TestFailPoint == name + ":" + i) throw new IOException("test failpoint " + name + ":" + i);
        }

        // Resolve a write the previous run left open, from the MFT state on disk.
        static void Recover(FileStream fs, PatchManifest m, long[] hashes, byte[][] payload,
                            Sidecar sc, string sidePath, Action<string> log)
        {
            // Three outcomes: if the record still matches before_record, the write never reached
            // the MFT. If it reads as patched or stock, the write finished. Anything else gets the
            // old record written back.
            Pending pd = sc.pending;
            byte[] beforeRec = Hex(pd.before_record);
            string verdict;
            if (BytesEqual(ReadRecord(fs, pd.mft_offset), beforeRec))
                verdict = "record unchanged (write stopped before the MFT update)";
            else
            {
                string cls = "other";
                try
                {
                    MYP myp = OpenMyp(fs);
                    long rh = long.Parse(pd.hash);
                    int idx = Array.IndexOf(hashes, rh);
                    // The class is trusted only when the hash belongs to this manifest and its
                    // record still sits at the saved offset; otherwise it stays other.
                    if (idx >= 0 && myp.Enteries.ContainsKey(rh) && myp.Enteries[rh].MFTEntryOffset == pd.mft_offset)
                        cls = ClassifyOne(myp, m.files[idx], rh);
                }
                catch { cls = "other"; }
                // patched or stock means all 34 bytes landed, so the record is kept.
                if (cls == "patched" || cls == "stock")
                    verdict = "record write had completed (" + cls + ")";
                else
                {
                    WriteRecord(fs, pd.mft_offset, beforeRec);
                    verdict = "torn / unknown record (" + cls + ") - previous record restored";
                }
            }
            // Pending is cleared in every branch, so the same write is not recovered twice.
            sc.pending = null;
            SaveSidecar(sidePath, sc);
            log("recovered interrupted write at MFT " + pd.mft_offset + ": " + verdict);
        }

        static string[] Classify(MYP myp, PatchManifest m, long[] hashes)
        {
            string[] c = new string[hashes.Length];
            for (int i = 0; i < hashes.Length; i++)
                c[i] = myp.Enteries.ContainsKey(hashes[i]) ? ClassifyOne(myp, m.files[i], hashes[i]) : "missing";
            return c;
        }

        // patched = our exact payload; stock = the original record; oldrev = one of the
        // declared prior revisions' hashes; anything else = other.
        static string ClassifyOne(MYP myp, PatchEntry f, long h)
        {
            // The stock test compares four record fields and reads no entry data.
            MYP.MFTEntry e = myp.Enteries[h];
            if ((long)e.Offset == f.orig_offset && e.CompressedSize == (uint)f.orig_comp
                && e.UnCompressedSize == (uint)f.orig_unc && e.CRC32 == (uint)f.orig_crc)
                return "stock";
            // Guards before reading: an empty, oversized or uncompressed entry is classed other.
            if (e.UnCompressedSize == 0 || e.UnCompressedSize > (ulong)MaxEntryBytes
                || e.CompressedSize > (ulong)MaxEntryBytes || e.Compressed != 1)
                return "other";
            string sha;
            // A read or decompress failure classes the entry as other rather than failing the run.
            try { sha = Sha(myp.ReadFile(e)); } catch { return "other"; }
            if (sha.Equals(f.sha256, StringComparison.OrdinalIgnoreCase)) return "patched";
            if (f.prior_sha256 != null)
                foreach (string p in f.prior_sha256)
                    if (sha.Equals(p, StringComparison.OrdinalIgnoreCase)) return "oldrev";
            return "other";
        }

        static bool RecordMatchesStock(byte[] rec, PatchEntry e, long hash)
        {
            // Compares bytes 0, 12, 16, 20 and 28 of the layout; headerSize at 4 is not compared,
            // and neither are the flags at 32 and 33.
            return (long)BitConverter.ToUInt64(rec, 0) == e.orig_offset
                && BitConverter.ToUInt32(rec, 12) == (uint)e.orig_comp
                && BitConverter.ToUInt32(rec, 16) == (uint)e.orig_unc
                && BitConverter.ToInt64(rec, 20) == hash
                && BitConverter.ToUInt32(rec, 28) == (uint)e.orig_crc;
        }

        // Highest byte any MFT region or entry region reaches; appended patch data lives above it.
        static long MaxEnd(MYP myp)
        {
            long end = 512; // the archive header lives below this
            // A table's extent is offset + 12 + max(Length, EntriesPerMFT) × 34; e.g. a 1000-slot
            // table at 512 ends at 34,524.
            foreach (MYP.MFTHeader h in myp.MFTTables)
                if (h.Offset > 0)
                    end = Math.Max(end, h.Offset + 12 + Math.Max((long)h.Length, myp.Header.EntriesPerMFT) * (long)RecordSize);
            foreach (MYP.MFTEntry e in myp.Enteries.Values)
                end = Math.Max(end, (long)e.Offset + e.HeaderSize + e.CompressedSize);
            return end;
        }

        static byte[] BuildRecord(ulong off, uint headerSize, uint comp, uint unc, long hash, uint crc, byte compressed, byte unk1)
        {
            var ms = new MemoryStream(RecordSize);
            var bw = new BinaryWriter(ms);
            // BinaryWriter writes little-endian fields in layout order: 8+4+4+4+8+4+1+1 = 34
            // bytes.
            bw.Write(off); bw.Write(headerSize); bw.Write(comp); bw.Write(unc);
            bw.Write(hash); bw.Write(crc); bw.Write(compressed); bw.Write(unk1);
            bw.Flush();
            return ms.ToArray();
        }

        static byte[] ReadRecord(FileStream fs, long off)
        {
            var b = new byte[RecordSize];
            fs.Position = off;
            int got = 0;
            // Read may return fewer bytes than asked, so it loops; a short file raises
            // EndOfStreamException.
            while (got < RecordSize)
            {
                int c = fs.Read(b, got, RecordSize - got);
                if (c <= 0) throw new EndOfStreamException("MFT record");
                got += c;
            }
            return b;
        }

        static void WriteRecord(FileStream fs, long off, byte[] rec)
        {
            // Rejects anything but exactly 34 bytes, e.g. the empty array Hex gives for bad text.
            if (rec == null || rec.Length != RecordSize) throw new InvalidDataException("bad MFT record");
            fs.Position = off;
            fs.Write(rec, 0, RecordSize);
            // Flushed to disk before the caller clears pending state.
            fs.Flush(true);
        }

        // Raw DEFLATE; the caller writes the 2-byte zlib header in front of it.
        static byte[] Deflate(byte[] data)
        {
            var ms = new MemoryStream();
            // Disposing the DeflateStream writes the final block, and leaveOpen keeps ms usable
            // for ToArray.
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                ds.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        static Sidecar LoadSidecar(string path, Action<string> log)
        {
            // No file means null; an unreadable one is copied to .bad, deleted and also treated as
            // null, so no recovery runs.
            if (!File.Exists(path)) return null;
            try { return new JavaScriptSerializer().Deserialize<Sidecar>(File.ReadAllText(path)); }
            catch (Exception ex)
            {
                log("sidecar unreadable (" + ex.Message + ") - set aside as .bad");
                try { File.Copy(path, path + ".bad", true); File.Delete(path); } catch { }
                return null;
            }
        }

        static void SaveSidecar(string path, Sidecar sc)
        {
            // Written with write-through to .tmp, then swapped in by Replace or Move, so the
            // sidecar is not rewritten in place.
            string tmp = path + ".tmp";
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(sc));
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // The game client can be any of these.
        public static bool IsWarRunning()
        {
            // Errors for one name are ignored and it counts as not running; every Process object
            // found is disposed.
            foreach (string name in new[] { "WAR", "WAR-play", "WAR-64" })
            {
                try
                {
                    Process[] ps = Process.GetProcessesByName(name);
                    bool any = ps.Length > 0;
                    foreach (Process p in ps) p.Dispose();
                    if (any) return true;
                }
                catch { }
            }
            return false;
        }

        static string Sha(byte[] b)
        {
            // Lowercase hex of 64 characters; the callers compare it ignoring case.
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        static byte[] Hex(string h)
        {
            // Null, empty or odd-length text gives an empty array; a non-hex pair makes
            // Convert.ToByte throw.
            if (string.IsNullOrEmpty(h) || h.Length % 2 != 0) return new byte[0];
            var b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Lowercase hex with no dashes, the form Hex reads back.
        /// </summary>
        static string ToHex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        static bool BytesEqual(byte[] a, byte[] b)
        {
            // Arrays of different lengths are unequal; otherwise they are compared byte by byte.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
