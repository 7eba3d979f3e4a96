/*
 * xUnit tests for PatchAbilityData that build .myp archives with TestMyp and read the tables back
 * after patching. WriteData builds an archive from the tables under NamesHash, DescHash, CsvHash,
 * ApCdHash and ObjectHash plus numbered filler entries; it can pad the file to a chosen length or
 * leave tables out. The constructor sends the patcher's log into a list and points RepairFolder at
 * an empty folder, and Dispose resets these statics and LastResult and deletes Root. The tests
 * cover a first patch and an unchanged second run, refusal of short or sparse archives, an overlay
 * archive, restoring from .bak-lobby, and an unsupported client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WarZoneLib;
using Xunit;

namespace Launcher.Tests
{
    public class PatchAbilityDataTests : IDisposable
    {
        readonly string Root = TestMyp.TempDir();
        readonly List<string> log = new List<string>();
        string DataMyp { get { return Path.Combine(Root, "data.myp"); } }

        const long NamesHash = -2991303529002920973L, DescHash = 396182630760429074L, CsvHash = -6418477353067224073L,
            ApCdHash = 5509786786921718251L, ObjectHash = 5468512263037183238L;
        /// <summary>
        /// Archives padded to this size are patched, while one padded only to 1,000,000 bytes is
        /// refused as truncated.
        /// </summary>
        const int StockLength = 55000000;
        /// <summary>
        /// Twenty-three ids; each appears in the name and description rows, and after patching each
        /// must have an AP/CD row and an abilityobjects icon of 20.
        /// </summary>
        static readonly int[] Auras =
        {
            8010, 1389, 1697, 8305, 8991, 9322, 9227, 1620, 9631, 8609, 1920,
            8155, 8102, 9156, 1467, 9196, 1504, 9518, 9452, 8388, 1696, 8468, 1880
        };

        public PatchAbilityDataTests()
        {
            // The collected log is printed as the message of a failed assert; RepairFolder points
            // at a folder the tests leave empty.
            PatchAbilityData.LogSink = log.Add;
            PatchAbilityData.RepairFolder = Directory.CreateDirectory(Path.Combine(Root, "empty-repair")).FullName;
        }

        public void Dispose()
        {
            PatchAbilityData.LogSink = null;
            PatchAbilityData.RepairFolder = null;
            PatchAbilityData.LastResult = null;
            Directory.Delete(Root, true);
        }

        static string Rows(string text)
        {
            // Tab-separated id and text lines, one for each aura plus 1361, each ending in a
            // newline; Rows("Taunt^n") starts with "8010\tTaunt^n 8010\n".
            return string.Join("\n", Auras.Concat(new[] { 1361 }).Select(id => id + "\t" + text + " " + id)) + "\n";
        }

        // abilityobjects: 133-byte rows ascending by id; 8006 is the card template, and every aura
        // id has a row or a neighbour row below it to be inserted after.
        static byte[] Objects()
        {
            // Starts from 1000, the 8006 template and 8010, then adds id - 1 for each aura; the
            // SortedSet keeps rows ascending and drops duplicates such as 1696, which is both an
            // aura and 1697 - 1.
            var ids = new SortedSet<int> { 1000, 8006, 8010 };
            foreach (int a in Auras) ids.Add(a - 1);
            var raw = new byte[ids.Count * 133];
            int o = 0;
            foreach (int id in ids)
            {
                // The id is a little-endian u16 at the start of each row; only the 8006 row gets
                // non-zero fields, among them 175 at +45, which the patch test reads back as the
                // icon and expects to be 20 for each aura.
                BitConverter.GetBytes((ushort)id).CopyTo(raw, o);
                if (id == 8006)
                {
                    raw[o + 2] = 1; raw[o + 10] = 5; raw[o + 45] = 175; raw[o + 49] = 3; raw[o + 125] = 11;
                }
                o += 133;
            }
            return raw;
        }

        // AP/CD: 194-byte rows, CD i32 at +0, id at +36, effect at +38, 360 at +44, AP at +56.
        static byte[] ApCd()
        {
            // Three rows: 1000 and 20000 have CD 1500, effect 77 and AP 20, while the 8006 row has
            // CD 4500, effect 1405 and AP 0.
            var raw = new byte[3 * 194];
            int[] ids = { 1000, 8006, 20000 };
            for (int r = 0; r < ids.Length; r++)
            {
                int o = r * 194;
                BitConverter.GetBytes(ids[r] == 8006 ? 4500 : 1500).CopyTo(raw, o);
                BitConverter.GetBytes((ushort)ids[r]).CopyTo(raw, o + 36);
                BitConverter.GetBytes((ushort)(ids[r] == 8006 ? 1405 : 77)).CopyTo(raw, o + 38);
                BitConverter.GetBytes((ushort)360).CopyTo(raw, o + 44);
                raw[o + 56] = (byte)(ids[r] == 8006 ? 0 : 20);
            }
            return raw;
        }

        static byte[] Csv()
        {
            // After patching, the 1430 row's Icon and LargeIcon must read 8079 instead of 8063,
            // while the overlay test expects this CSV to stay byte for byte the same.
            return Encoding.ASCII.GetBytes("ID,Name,A,B,Icon,LargeIcon,C,Anim,Effect,D\n1000,Charge,,,12,12,,3,1000,1\n"
                + "1430,Myrmidia's Fury,,,8063,8063,,98,1430,1\n");
        }

        // A stock data.myp: the ability tables, dummy entries up to 'entries', padded to 'length'.
        static void WriteData(string path, int entries, long length, params long[] without)
        {
            var e = new List<KeyValuePair<long, byte[]>>
            {
                new KeyValuePair<long, byte[]>(NamesHash, Encoding.UTF8.GetBytes(Rows("Taunt^n"))),
                new KeyValuePair<long, byte[]>(DescHash, Encoding.UTF8.GetBytes(Rows("You enrage your opponent"))),
                new KeyValuePair<long, byte[]>(CsvHash, Csv()),
                new KeyValuePair<long, byte[]>(ApCdHash, ApCd()),
                new KeyValuePair<long, byte[]>(ObjectHash, Objects())
            };
            // Tables named in without are removed first; then fillers keyed 100000 + i, each one
            // byte long, are added until entries is reached, so 4500 adds 4495 fillers and 0 adds
            // none.
            e.RemoveAll(kv => without.Contains(kv.Key));
            for (int i = e.Count; i < entries; i++)
                e.Add(new KeyValuePair<long, byte[]>(100000 + i, new[] { (byte)i }));
            TestMyp.Write(path, e);
            // Changes only the file length and leaves the archive's tables alone; a length of 0
            // keeps the archive's own size.
            if (length > 0)
                using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(length);
        }

        static string Text(string path, long hash)
        {
            return Encoding.UTF8.GetString(TestMyp.Read(path, hash));
        }

        static Dictionary<int, int> ApCdEffects(byte[] raw)
        {
            var d = new Dictionary<int, int>();
            // Maps each 194-byte row's u16 id at +36 to its u16 effect at +38; a trailing partial
            // row is ignored.
            for (int o = 0; o + 194 <= raw.Length; o += 194)
                d[BitConverter.ToUInt16(raw, o + 36)] = BitConverter.ToUInt16(raw, o + 38);
            return d;
        }

        [Fact]
        public void PatchGameRoot_injects_the_ability_tables_once()
        {
            WriteData(DataMyp, 4500, StockLength);
            File.Copy(DataMyp, DataMyp + ".bak-lobby");

            Assert.True(PatchAbilityData.PatchGameRoot(Root), string.Join("\n", log));
            Assert.True(PatchAbilityData.LastResult.Success);
            Assert.Contains("8010\tCompelling Glory^n\n", Text(DataMyp, NamesHash));
            Assert.Contains("8010\tYou radiate the blinding tactical majesty of Myrmidia", Text(DataMyp, DescHash));
            Assert.Contains("1430,Myrmidia's Fury,,,8079,8079,", Text(DataMyp, CsvHash));
            Dictionary<int, int> effects = ApCdEffects(TestMyp.Read(DataMyp, ApCdHash));
            // 8010 must point at effect 1430, the id of the CSV row whose icons change.
            Assert.Equal(1430, effects[8010]);
            Assert.All(Auras, id => Assert.True(effects.ContainsKey(id), "AP/CD row " + id));
            byte[] objects = TestMyp.Read(DataMyp, ObjectHash);
            var icons = new Dictionary<int, int>();
            for (int o = 0; o + 133 <= objects.Length; o += 133)
                icons[BitConverter.ToUInt16(objects, o)] = BitConverter.ToUInt16(objects, o + 45);
            Assert.All(Auras, id => Assert.Equal(20, icons[id]));

            // The second run must report Skipped with an "already at build" reason and leave the
            // file's SHA unchanged, so patching twice changes nothing.
            string sha = TestMyp.Sha(File.ReadAllBytes(DataMyp));
            Assert.True(PatchAbilityData.PatchGameRoot(Root));
            Assert.True(PatchAbilityData.LastResult.Skipped);
            Assert.Contains("already at build", PatchAbilityData.LastResult.Reason);
            Assert.Equal(sha, TestMyp.Sha(File.ReadAllBytes(DataMyp)));
        }

        [Fact]
        public void Truncated_or_sparse_data_myp_is_refused_unchanged()
        {
            // A 1,000,000-byte file is refused as truncated, and a full-length file with only 10
            // entries as sparse; in both cases the SHA must be unchanged, so the refusal comes
            // before any write.
            WriteData(DataMyp, 4500, 1000000);
            string sha = TestMyp.Sha(File.ReadAllBytes(DataMyp));
            Assert.False(PatchAbilityData.PatchMypFile(DataMyp));
            Assert.Contains("truncated", PatchAbilityData.LastResult.Reason);
            Assert.Equal(sha, TestMyp.Sha(File.ReadAllBytes(DataMyp)));

            WriteData(DataMyp, 10, StockLength);
            sha = TestMyp.Sha(File.ReadAllBytes(DataMyp));
            Assert.False(PatchAbilityData.PatchMypFile(DataMyp));
            Assert.Contains("sparse", PatchAbilityData.LastResult.Reason);
            Assert.Equal(sha, TestMyp.Sha(File.ReadAllBytes(DataMyp)));
        }

        [Fact]
        public void An_overlay_archive_is_listed_and_patched_without_the_csv_step()
        {
            string overlay = Path.Combine(Root, "patch.myp");
            // With entries 0 and length 0 there is no filler or padding, and leaving out AP/CD and
            // abilityobjects keeps three tables. patch.myp must still be listed as the only data
            // archive, get the new names and keep its CSV unchanged.
            WriteData(overlay, 0, 0, ApCdHash, ObjectHash);

            Assert.Equal(new[] { Path.GetFullPath(overlay) }, PatchAbilityData.CollectDataMypPaths(Root));
            Assert.True(PatchAbilityData.PatchMypFile(overlay), string.Join("\n", log));
            Assert.Contains("8010\tCompelling Glory^n\n", Text(overlay, NamesHash));
            Assert.Equal(Csv(), TestMyp.Read(overlay, CsvHash));
        }

        [Fact]
        public void A_data_myp_without_the_name_table_is_restored_from_bak_lobby()
        {
            // data.myp lacks the names table, and its backup has different bytes, so a successful
            // restore leaves data.myp equal to the backup, with a message about the missing
            // abilitynames table.
            WriteData(DataMyp, 4500, StockLength, NamesHash);
            byte[] backup = Encoding.ASCII.GetBytes("stock backup");
            File.WriteAllBytes(DataMyp + ".bak-lobby", backup);

            string message;
            Assert.True(PatchAbilityData.TryRestoreDataMypIfNameTableMissing(Root, out message));
            Assert.Contains("abilitynames table missing", message);
            Assert.Equal(backup, File.ReadAllBytes(DataMyp));
        }

        [Fact]
        public void A_ror_client_without_the_ap_cd_table_is_unsupported()
        {
            // The client sits two levels down under RoR\game and has no AP/CD table; the return
            // value of PatchGameRoot is ignored, and only LastResult is checked for the
            // unsupported flag and the user message.
            string ror = Directory.CreateDirectory(Path.Combine(Root, "RoR", "game")).FullName;
            string data = Path.Combine(ror, "data.myp");
            WriteData(data, 4500, StockLength, ApCdHash);
            File.Copy(data, data + ".bak-lobby");

            PatchAbilityData.PatchGameRoot(ror);
            Assert.True(PatchAbilityData.LastResult.UnsupportedClient);
            Assert.Contains("not supported", PatchAbilityData.LastResult.UserMessage);
        }
    }
}
