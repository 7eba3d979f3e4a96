/*
 * Builds .myp archives for the tests and reads entries back with the archive library; Write lays
 * out header, table and data in one pass, computing each entry's data offset before any data is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using WarZoneLib;

namespace Launcher.Tests
{
    // Lays out synthetic .myp archives in the format the archive library reads: a 512-byte
    // header, one MFT table of 34-byte records, then each entry's header and zlib data.
    static class TestMyp
    {
        public static readonly byte[] EntryHeader = { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 };

        public static void Write(string path, IList<KeyValuePair<long, byte[]>> entries, int freeSlots = 0)
        {
            int slots = entries.Count + freeSlots;
            // First data byte: 512-byte header, 12-byte table header (slot count plus a zero
            // 64-bit field), then 34 bytes per slot; two entries and no free slots put it at 592.
            long at = 512 + 12 + slots * 34L;
            var comp = new List<byte[]>();
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                var head = new byte[512];
                BitConverter.GetBytes(512L).CopyTo(head, 12);
                BitConverter.GetBytes((uint)slots).CopyTo(head, 20);
                BitConverter.GetBytes((uint)entries.Count).CopyTo(head, 24);
                bw.Write(head);
                bw.Write((uint)slots); bw.Write(0L);
                foreach (var kv in entries)
                {
                    byte[] c = Deflate(kv.Value);
                    comp.Add(c);
                    // Compressed size counts the two zlib header bytes written before the raw
                    // deflate data, while the CRC covers only the raw deflate bytes.
                    bw.Write((ulong)at); bw.Write((uint)EntryHeader.Length); bw.Write((uint)c.Length + 2);
                    bw.Write((uint)kv.Value.Length); bw.Write(kv.Key); bw.Write(CRC32.ComputeChecksum(c));
                    bw.Write((byte)1); bw.Write((byte)0);
                    // The next entry's data starts after this entry's header, zlib prefix and
                    // deflate bytes, matching the order the bodies are written below.
                    at += EntryHeader.Length + 2 + c.Length;
                }
                // Unused slots are written as zeroed 34-byte records after the used ones.
                bw.Write(new byte[freeSlots * 34]);
                foreach (byte[] c in comp)
                {
                    bw.Write(EntryHeader); bw.Write((byte)0x78); bw.Write((byte)0x9C); bw.Write(c);
                }
            }
        }

        public static byte[] Read(string path, long hash)
        {
            using (var fs = File.OpenRead(path))
            {
                var m = new MYP(MythicPackage.DATA, fs);
                return m.ReadFile(m.Enteries[hash]);
            }
        }

        public static byte[] Deflate(byte[] data)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the DeflateStream is disposed, and disposing it
            // flushes the final block before ToArray.
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                ds.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        public static string Sha(byte[] b)
        {
            // Uppercase hex without dashes, the form the tests write into paySha and into
            // manifests.
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "");
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
