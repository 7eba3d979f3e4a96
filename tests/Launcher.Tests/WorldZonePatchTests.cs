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
        static readonly byte[] StockA = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock zone A ", 40)));
        static readonly byte[] StockB = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("stock zone B ", 30)));
        static readonly byte[] PayloadA = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("patched zone A ", 50)));
        static readonly byte[] PayloadB = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("patched zone B ", 20)));
        static readonly long HashA = MYP.HashWAR("zones/zone001/a.bin"), HashB = MYP.HashWAR("zones/zone001/b.bin");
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
            File.WriteAllBytes(Path.Combine(ZoneDir, Path.GetFileName(name)), payload);
            using (var fs = File.OpenRead(World))
            {
                var m = new MYP(MythicPackage.WORLD, fs);
                MYP.MFTEntry e = m.Enteries[h];
                var rec = new byte[34];
                fs.Position = e.MFTEntryOffset;
                fs.Read(rec, 0, rec.Length);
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
            Assert.Equal("Patched", WorldZonePatch.RunAll(Root, LauncherDir).Single().Status);
            Assert.Equal(PayloadA, TestMyp.Read(World, HashA));
            Assert.Equal(StockB, TestMyp.Read(World, HashB));

            Manifest("stock", a);
            Assert.Equal("Restored", WorldZonePatch.RunAll(Root, LauncherDir).Single().Status);
            Assert.Equal(StockLength, new FileInfo(World).Length);
            Assert.Equal(StockA, TestMyp.Read(World, HashA));
        }
    }
}
