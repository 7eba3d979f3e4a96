/*
 * Exercises WorldZonePatch on a two-entry world.myp: Entry captures a stock entry's record,
 * offsets and checksums and saves its payload, Manifest serialises those entries to <id>.json in
 * ZonePatches, and Run or RunAll applies them. Tests check the resulting Status and Before text,
 * the decompressed entries read back with TestMyp, and the archive length or raw bytes. The static
 * TestFailPoint and TestWarRunning hooks force failures and refusals and are cleared in Dispose so
 * they do not reach other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using WarZoneLib;
using Xunit;

namespace Launcher.Tests
{
    public class WorldZonePatchTests : IDisposable
    {
        readonly string Root = TestMyp.TempDir();
        string LauncherDir { get { return Path.Combine(Root, "Launcher"); } }
        string ZoneDir { get { return Path.Combine(LauncherDir, "ZonePatches"); } }
        string World { get { return Path.Combine(Root, "world.myp"); } }
        /// <summary>
        /// Contents differ in length: A goes from 520 to 1,500 bytes when patched and B from 390 to
        /// 300.
        /// </summary>
        static readonly byte[] StockA = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock zone A ", 40)));
        static readonly byte[] StockB = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock zone B ", 30)));
        static readonly byte[] PayloadA = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("patched zone A ", 100)));
        static readonly byte[] PayloadB = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("patched zone B ", 20)));
        static readonly long HashA = MYP.HashWAR("zones/zone001/a.bin"), HashB = MYP.HashWAR("zones/zone001/b.bin");
        /// <summary>
        /// Length of the unpatched archive, written into every manifest as stock_length and
        /// compared after a restore.
        /// </summary>
        readonly long StockLength;

        public WorldZonePatchTests()
        {
            Directory.CreateDirectory(ZoneDir);
            TestMyp.Write(World, new[] { new KeyValuePair<long, byte[]>(HashA, StockA), new KeyValuePair<long, byte[]>(HashB, StockB) });
            StockLength = new FileInfo(World).Length;
        }

        public void Dispose()
        {
            WorldZonePatch.TestFailPoint = null;
            WorldZonePatch.TestWarRunning = null;
            Directory.Delete(Root, true);
        }

        // A manifest entry for one stock entry of world.myp, its payload saved beside the manifest.
        WorldZonePatch.PatchEntry Entry(string name, byte[] payload)
        {
            long h = MYP.HashWAR(name);
            // The payload is saved under the entry's file name only, which is also the manifest's
            // local field.
            File.WriteAllBytes(Path.Combine(ZoneDir, Path.GetFileName(name)), payload);
            using (var fs = File.OpenRead(World))
            {
                var m = new MYP(MythicPackage.WORLD, fs);
                MYP.MFTEntry e = m.Enteries[h];
                var rec = new byte[34];
                // The raw 34-byte MFT record is read straight from the file at its table offset
                // and stored as hex in orig_record.
                fs.Position = e.MFTEntryOffset;
                fs.Read(rec, 0, rec.Length);
                // The hash goes in as a decimal string; orig_sha256 is the checksum of the
                // decompressed stock data, sha256 that of the payload.
                return new WorldZonePatch.PatchEntry
                {
                    name = name, local = Path.GetFileName(name), hash = h.ToString(), sha256 = TestMyp.Sha(payload),
                    size = payload.Length, orig_offset = (long)e.Offset, orig_comp = e.CompressedSize,
                    orig_unc = e.UnCompressedSize, orig_crc = e.CRC32, mft_offset = e.MFTEntryOffset,
                    orig_record = BitConverter.ToString(rec).Replace("-", ""), orig_sha256 = TestMyp.Sha(m.ReadFile(e))
                };
            }
        }

        string Manifest(string target, params WorldZonePatch.PatchEntry[] files)
        {
            return Manifest("z1", target, files);
        }

        /// <summary>
        /// Writing with an id that already exists replaces that manifest, which the first test uses
        /// to switch the target from patched to stock.
        /// </summary>
        string Manifest(string id, string target, params WorldZonePatch.PatchEntry[] files)
        {
            var m = new WorldZonePatch.PatchManifest
            {
                id = id, rev = "r2", target = target, archive = "world.myp", stock_length = StockLength, files = files.ToList()
            };
            string path = Path.Combine(ZoneDir, id + ".json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(m));
            return path;
        }

        WorldZonePatch.Result Run(string manifest)
        {
            return WorldZonePatch.Run(Root, manifest);
        }

        [Fact]
        public void RunAll_patches_an_entry_then_restores_stock()
        {
            WorldZonePatch.PatchEntry a = Entry("zones/zone001/a.bin", PayloadA);
            Manifest("patched", a);
            // RunAll finds the one manifest under the launcher folder; entry B stays stock because
            // the manifest lists only A.
            Assert.Equal("Patched", WorldZonePatch.RunAll(Root, LauncherDir).Single().Status);
            Assert.Equal(PayloadA, TestMyp.Read(World, HashA));
            Assert.Equal(StockB, TestMyp.Read(World, HashB));

            Manifest("stock", a);
            Assert.Equal("Restored", WorldZonePatch.RunAll(Root, LauncherDir).Single().Status);
            // Restoring brings the file back to StockLength as well as the stock data.
            Assert.Equal(StockLength, new FileInfo(World).Length);
            Assert.Equal(StockA, TestMyp.Read(World, HashA));
        }

        // Replaces entry A's data in world.myp as another tool would.
        void Overwrite(long hash, byte[] data)
        {
            using (var fs = new FileStream(World, FileMode.Open, FileAccess.ReadWrite))
            {
                var m = new MYP(MythicPackage.WORLD, fs);
                // The existing entry serves as donor for the header, and a true result confirms
                // the write.
                Assert.True(m.WriteCompressedAssetWithDonorHeader(hash, data, m.Enteries[hash]));
            }
        }

        [Theory]
        [InlineData("after-append:0", "record unchanged")]
        [InlineData("mid-record:0", "previous record restored")]
        public void An_interrupted_write_is_recovered_on_the_next_run(string failPoint, string verdict)
        {
            string mf = Manifest("patched", Entry("zones/zone001/a.bin", PayloadA));
            // The hook makes Run throw an IOException at the named point; clearing it lets the
            // next run recover and finish.
            WorldZonePatch.TestFailPoint = failPoint;
            Assert.Throws<IOException>(() => Run(mf));
            WorldZonePatch.TestFailPoint = null;

            WorldZonePatch.Result r = Run(mf);
            // The recovery log names the case found: after-append expects the record unchanged,
            // mid-record the previous record restored.
            Assert.Contains(r.Log, l => l.Contains("recovered interrupted write") && l.Contains(verdict));
            Assert.Equal("Patched", r.Status);
            Assert.Equal(PayloadA, TestMyp.Read(World, HashA));
        }

        [Fact]
        public void A_run_stopped_after_one_record_goes_on_from_the_written_record()
        {
            string mf = Manifest("patched", Entry("zones/zone001/a.bin", PayloadA), Entry("zones/zone001/b.bin", PayloadB));
            // Stops after the first record; the next run reports A patched and B stock in Before
            // and then completes B.
            WorldZonePatch.TestFailPoint = "after-record:0";
            Assert.Throws<IOException>(() => Run(mf));
            WorldZonePatch.TestFailPoint = null;

            WorldZonePatch.Result r = Run(mf);
            Assert.Equal("patched,stock", r.Before);
            Assert.Equal("Patched", r.Status);
            Assert.Equal(PayloadB, TestMyp.Read(World, HashB));
        }

        [Fact]
        public void Refusals_leave_the_archive_unchanged()
        {
            byte[] stock = File.ReadAllBytes(World);
            WorldZonePatch.PatchEntry a = Entry("zones/zone001/a.bin", PayloadA);
            string mf = Manifest("patched", a);

            WorldZonePatch.TestWarRunning = true;
            Assert.Equal("WarRunning", Run(mf).Status);
            WorldZonePatch.TestWarRunning = false;

            // The same entry object is changed, checked and changed back each time, so every
            // refusal has a single cause, and none of them alters the archive bytes.
            a.sha256 = TestMyp.Sha(PayloadB);
            Assert.Equal("BadPayload", Run(Manifest("patched", a)).Status);
            a.sha256 = TestMyp.Sha(PayloadA);

            a.orig_crc++;
            Assert.Equal("BadPayload", Run(Manifest("patched", a)).Status);
            a.orig_crc--;

            Assert.Equal("BadPayload", Run(Manifest("latest", a)).Status);
            Assert.Equal(stock, File.ReadAllBytes(World));

            // After a write from outside replaces A, Before is other and the run leaves the file
            // byte-for-byte as it found it.
            Overwrite(HashA, PayloadB);
            byte[] foreign = File.ReadAllBytes(World);
            WorldZonePatch.Result r = Run(Manifest("patched", a));
            Assert.Equal("LeftAlone", r.Status);
            Assert.Equal("other", r.Before);
            Assert.Equal(foreign, File.ReadAllBytes(World));
        }

        [Fact]
        public void An_entry_at_a_prior_revision_is_overwritten()
        {
            WorldZonePatch.PatchEntry a = Entry("zones/zone001/a.bin", PayloadA);
            Overwrite(HashA, PayloadB);
            // Listing PayloadB's checksum as a prior revision makes the changed entry count as
            // oldrev, which is overwritten instead of left alone.
            a.prior_sha256 = new List<string> { TestMyp.Sha(PayloadB) };

            WorldZonePatch.Result r = Run(Manifest("patched", a));
            Assert.Equal("oldrev", r.Before);
            Assert.Equal("Patched", r.Status);
            Assert.Equal(PayloadA, TestMyp.Read(World, HashA));
        }

        [Fact]
        public void Revert_without_the_sidecar_cuts_to_the_manifest_stock_length()
        {
            WorldZonePatch.PatchEntry a = Entry("zones/zone001/a.bin", PayloadA);
            Assert.Equal("Patched", Run(Manifest("patched", a)).Status);
            // The sidecar named after world.myp and id z1 is deleted, so the revert has only the
            // manifest's stock_length to cut to.
            File.Delete(World + ".zonepatch-z1.json");

            Assert.Equal("Restored", Run(Manifest("stock", a)).Status);
            Assert.Equal(StockLength, new FileInfo(World).Length);
        }

        [Fact]
        public void Manifests_run_in_name_order_and_a_failing_one_does_not_stop_the_next()
        {
            WorldZonePatch.PatchEntry a = Entry("zones/zone001/a.bin", PayloadA);
            Manifest("b-good", "patched", a);
            // a-bad is written second but runs first, and its unknown target gives BadPayload
            // without stopping b-good.
            Manifest("a-bad", "sideways", a);

            List<WorldZonePatch.Result> rs = WorldZonePatch.RunAll(Root, LauncherDir);
            Assert.Equal(new[] { "a-bad:BadPayload", "b-good:Patched" }, rs.Select(r => r.Id + ":" + r.Status));
        }
    }
}
