/*
 * Runs PatchMaskDye.Run against a throwaway game folder holding one payload file per mask name and
 * the archives art2.myp and art.myp, both built with TestMyp. Each test checks the tint entries in
 * art2.myp, the flag byte of each figleaf record in art.myp and the stamp file in the root. The
 * patcher's private checksum table is static, so the constructor points it at the test payloads
 * and Dispose copies the saved values back before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using WarZoneLib;
using Xunit;

namespace Launcher.Tests
{
    public class PatchMaskDyeTests : IDisposable
    {
        readonly string Root = TestMyp.TempDir();
        string LauncherDir { get { return Path.Combine(Root, "Launcher"); } }
        string PayloadDir { get { return Path.Combine(LauncherDir, "payloads", PatchMaskDye.PayloadFolderName); } }
        string Art { get { return Path.Combine(Root, "art.myp"); } }
        string Art2 { get { return Path.Combine(Root, "art2.myp"); } }
        static readonly long FigleafHash = MYP.HashWAR("assetdb/figleaf.db");
        /// <summary>
        /// Read by reflection from the class's private static field, so the test writes exactly the
        /// mask names the patcher looks for.
        /// </summary>
        static readonly string[] Figs = (string[])Field("Figs").GetValue(null);
        /// <summary>
        /// GetValue returns the array object itself, so writing into paySha changes the checksums
        /// PatchMaskDye compares against.
        /// </summary>
        readonly string[] paySha = (string[])Field("PayloadSha").GetValue(null);
        /// <summary>
        /// Snapshot taken before the constructor overwrites paySha; Dispose copies it back so later
        /// tests start from the real checksums.
        /// </summary>
        readonly string[] stockSha;
        readonly List<string> log = new List<string>();

        static FieldInfo Field(string name)
        {
            return typeof(PatchMaskDye).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        static long TintHash(string fig)
        {
            return MYP.HashWAR("assetdb/decals/0.fg.0.0." + fig + ".@.fg.0.0." + fig + "_tint_01.tint");
        }

        static byte[] Payload(string fig)
        {
            return Encoding.ASCII.GetBytes("<tint>" + fig + " dye " + fig + "</tint>");
        }

        public PatchMaskDyeTests()
        {
            Directory.CreateDirectory(PayloadDir);
            // PayloadSha holds the checksums of the real dye files, which the project does not
            // ship: the test points it at its own payloads.
            stockSha = (string[])paySha.Clone();
            for (int i = 0; i < Figs.Length; i++)
            {
                // The payload at index i goes in mask name plus _tint_01.tint, and its checksum
                // goes in paySha at the same index, so each file matches its slot.
                File.WriteAllBytes(Path.Combine(PayloadDir, Figs[i] + "_tint_01.tint"), Payload(Figs[i]));
                paySha[i] = TestMyp.Sha(Payload(Figs[i]));
            }
            // art2.myp starts with an unrelated tint and with non-payload data at one mask's tint
            // hash, so the run must replace an existing entry as well as add new ones.
            TestMyp.Write(Art2, new[]
            {
                new KeyValuePair<long, byte[]>(MYP.HashWAR("assetdb/decals/other.tint"), Encoding.ASCII.GetBytes("other tint")),
                new KeyValuePair<long, byte[]>(TintHash("mask_hall_bl_01"), Encoding.ASCII.GetBytes("<tint>stock</tint>"))
            });
            WriteArt(false);
        }

        public void Dispose()
        {
            Array.Copy(stockSha, paySha, paySha.Length);
            Directory.Delete(Root, true);
        }

        // figleaf.db in the v32 layout: header, name table from 96, then one 60-byte decal record
        // per mask (a second copy of the first when twice is set).
        void WriteArt(bool twice)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write(new byte[96]);
            foreach (string f in Figs)
                foreach (string n in new[] { f + ".png", f + "_tint_01.png" })
                {
                    // Each name is 5 zero bytes, the ASCII text, then two zero bytes; mask i's
                    // .png becomes name 2i and its _tint_01.png name 2i+1.
                    bw.Write(new byte[5]); bw.Write(Encoding.ASCII.GetBytes(n)); bw.Write((short)0);
                }
            // dof is where the records start, right after the name table; with twice set one extra
            // record is written.
            int dof = (int)ms.Length, cnt = Figs.Length + (twice ? 1 : 0);
            for (int i = 0; i < cnt; i++)
            {
                var rec = new byte[60];
                BitConverter.GetBytes(1179415662u).CopyTo(rec, 0);
                // The flag byte starts at 1; the first test expects 3 here after a run.
                rec[9] = 1;
                // i % Figs.Length makes the extra record reuse record 0's name indices: with twice
                // set, record Figs.Length points at names 0 and 1 again, so two records match the
                // first mask.
                BitConverter.GetBytes((uint)(2 * (i % Figs.Length))).CopyTo(rec, 12);
                BitConverter.GetBytes(uint.MaxValue).CopyTo(rec, 28);
                BitConverter.GetBytes((uint)(2 * (i % Figs.Length) + 1)).CopyTo(rec, 44);
                bw.Write(rec);
            }
            byte[] d = ms.ToArray();
            // Header values are patched in after the body, so total length (8), name count (12),
            // name table start (16), record count (72), record start (76) and record bytes (80)
            // match what was written.
            foreach (var kv in new Dictionary<int, uint> { { 0, 1179411554u }, { 4, 32 }, { 8, (uint)d.Length },
                { 12, (uint)Figs.Length * 2 }, { 16, 96 }, { 72, (uint)cnt }, { 76, (uint)dof }, { 80, (uint)cnt * 60 } })
                BitConverter.GetBytes(kv.Value).CopyTo(d, kv.Key);
            TestMyp.Write(Art, new[]
            {
                new KeyValuePair<long, byte[]>(MYP.HashWAR("assetdb/other.db"), Encoding.ASCII.GetBytes("other db")),
                new KeyValuePair<long, byte[]>(FigleafHash, d)
            });
        }

        PatchMaskDye.Result Run(Func<bool> warRunning)
        {
            return PatchMaskDye.Run(Root, PayloadDir, LauncherDir, log.Add, log.Add, warRunning);
        }

        [Fact]
        public void Run_writes_the_tints_and_sets_the_mask_flags_once()
        {
            PatchMaskDye.Result r = Run(() => false);
            Assert.True(r.Ok, r.Reason);
            Assert.Equal(9, r.TintsWritten);
            Assert.Equal(9, r.FlagsWritten);
            foreach (string f in Figs)
                Assert.Equal(Payload(f), TestMyp.Read(Art2, TintHash(f)));
            // Record i's flag byte sits at dof + i*60 + 9, with dof read back from header offset
            // 76.
            byte[] figleaf = TestMyp.Read(Art, FigleafHash);
            int dof = BitConverter.ToInt32(figleaf, 76);
            for (int i = 0; i < Figs.Length; i++)
                Assert.Equal(3, figleaf[dof + i * 60 + 9]);
            Assert.True(File.Exists(Path.Combine(Root, PatchMaskDye.StampFileName)));

            // Archive sizes are kept so the second run can be shown to add nothing to either file.
            long art = new FileInfo(Art).Length, art2 = new FileInfo(Art2).Length;
            r = Run(() => false);
            Assert.True(r.Ok, r.Reason);
            Assert.Equal(9, r.TintsAlready);
            Assert.Equal(9, r.FlagsAlready);
            Assert.Equal(art, new FileInfo(Art).Length);
            Assert.Equal(art2, new FileInfo(Art2).Length);
        }

        [Fact]
        public void Skips_write_nothing()
        {
            byte[] art = File.ReadAllBytes(Art), art2 = File.ReadAllBytes(Art2);
            string skip = Path.Combine(LauncherDir, PatchMaskDye.SkipFlagFileName);
            // Each skip cause is tried alone: the flag file is removed before the war-running
            // check, and the payload is deleted only after that.
            File.WriteAllText(skip, "");
            Assert.True(Run(() => false).Skipped);
            File.Delete(skip);

            Assert.True(Run(() => true).Skipped);

            string missing = Path.Combine(PayloadDir, Figs[4] + "_tint_01.tint");
            File.Delete(missing);
            PatchMaskDye.Result r = Run(() => false);
            Assert.True(r.Skipped);
            Assert.Contains(missing, r.Reason);

            Assert.Equal(art, File.ReadAllBytes(Art));
            Assert.Equal(art2, File.ReadAllBytes(Art2));
            Assert.False(File.Exists(Path.Combine(Root, PatchMaskDye.StampFileName)));
        }

        [Fact]
        public void An_ambiguous_figleaf_keeps_the_tints_and_leaves_art_alone()
        {
            WriteArt(true);
            byte[] art = File.ReadAllBytes(Art);
            PatchMaskDye.Result r = Run(() => false);
            // The tints remain in art2.myp while art.myp is unchanged, so a failed figleaf lookup
            // does not undo the tint step.
            Assert.False(r.Ok);
            Assert.StartsWith("figleaf locate failed", r.Reason);
            foreach (string f in Figs)
                Assert.Equal(Payload(f), TestMyp.Read(Art2, TintHash(f)));
            Assert.Equal(art, File.ReadAllBytes(Art));
            Assert.False(File.Exists(Path.Combine(Root, PatchMaskDye.StampFileName)));
        }
    }
}
