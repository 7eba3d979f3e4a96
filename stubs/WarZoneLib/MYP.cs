// Stand-in for the archive library's MYP reader and writer: a small working replacement that
// reads and writes real .myp archives from the stream it is given, with only the members that
// the launcher calls. Layout (little-endian):
//   header: 512 bytes; u64 at 12 = first MFT table, u32 at 20 = EntriesPerMFT, u32 at 24 = FileCount
//   MFT table: u32 slot count, u64 next table (0 = last), then 34-byte records:
//   offset u64 @0, headerSize u32 @8, comp u32 @12, unc u32 @16, hash i64 @20, crc u32 @28,
//   compressed u8 @32, unk1 u8 @33; offset and hash 0 = free slot
//   entry data: HeaderSize header bytes at Offset, then CompressedSize bytes (zlib when Compressed == 1)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WarZoneLib
{
    public enum MythicPackage { DATA, ART, ART2, WORLD }

    public class MYP
    {
        const int HeaderBytes = 512;
        const int RecordSize = 34;
        const int TableHeaderBytes = 12;

        public class MYPHeader
        {
            public uint FileCount;
            public uint EntriesPerMFT;
        }

        public class MFTHeader
        {
            public long Offset;
            public uint Length;
        }

        public class MFTEntry
        {
            public ulong Offset;
            public uint HeaderSize, CompressedSize, UnCompressedSize, CRC32;
            public long Hash;
            public byte Compressed, Unk1;
            public long MFTEntryOffset;
        }

        public MYPHeader Header = new MYPHeader();
        public List<MFTHeader> MFTTables = new List<MFTHeader>();
        public Dictionary<long, MFTEntry> Enteries = new Dictionary<long, MFTEntry>();

        readonly Stream _stream;
        readonly List<long> _freeSlots = new List<long>();
        readonly Dictionary<long, byte[]> _updates = new Dictionary<long, byte[]>();

        public MYP(MythicPackage package, Stream stream)
        {
            _stream = stream;
            var br = new BinaryReader(stream, Encoding.ASCII, true);
            byte[] head = br.ReadBytes(HeaderBytes);
            if (head.Length < HeaderBytes) throw new InvalidDataException("myp header truncated");
            long table = (long)BitConverter.ToUInt64(head, 12);
            Header.EntriesPerMFT = BitConverter.ToUInt32(head, 20);
            Header.FileCount = BitConverter.ToUInt32(head, 24);
            var seen = new HashSet<long>();
            while (table != 0 && seen.Add(table))
            {
                stream.Position = table;
                var t = new MFTHeader { Offset = table, Length = br.ReadUInt32() };
                long next = (long)br.ReadUInt64();
                byte[] recs = br.ReadBytes((int)t.Length * RecordSize);
                if (recs.Length < t.Length * RecordSize) throw new InvalidDataException("MFT table truncated");
                MFTTables.Add(t);
                for (int i = 0; i < t.Length; i++)
                {
                    MFTEntry e = ParseRecord(recs, i * RecordSize);
                    e.MFTEntryOffset = table + TableHeaderBytes + (long)i * RecordSize;
                    if (e.Offset == 0 && e.Hash == 0) _freeSlots.Add(e.MFTEntryOffset);
                    else Enteries[e.Hash] = e;
                }
                table = next;
            }
        }

        static MFTEntry ParseRecord(byte[] b, int o)
        {
            return new MFTEntry
            {
                Offset = BitConverter.ToUInt64(b, o),
                HeaderSize = BitConverter.ToUInt32(b, o + 8),
                CompressedSize = BitConverter.ToUInt32(b, o + 12),
                UnCompressedSize = BitConverter.ToUInt32(b, o + 16),
                Hash = BitConverter.ToInt64(b, o + 20),
                CRC32 = BitConverter.ToUInt32(b, o + 28),
                Compressed = b[o + 32],
                Unk1 = b[o + 33]
            };
        }

        // Bob Jenkins' lookup3 hashlittle2 over the name's bytes, both seeds 0.
        public static long HashWAR(string name)
        {
            byte[] k = Encoding.ASCII.GetBytes(name);
            uint a, b, c;
            a = b = c = 0xdeadbeef + (uint)k.Length;
            int i = 0, length = k.Length;
            while (length > 12)
            {
                a += BitConverter.ToUInt32(k, i);
                b += BitConverter.ToUInt32(k, i + 4);
                c += BitConverter.ToUInt32(k, i + 8);
                a -= c; a ^= Rot(c, 4); c += b;
                b -= a; b ^= Rot(a, 6); a += c;
                c -= b; c ^= Rot(b, 8); b += a;
                a -= c; a ^= Rot(c, 16); c += b;
                b -= a; b ^= Rot(a, 19); a += c;
                c -= b; c ^= Rot(b, 4); b += a;
                length -= 12; i += 12;
            }
            if (length > 0)
            {
                uint[] w = new uint[3];
                for (int j = 0; j < length; j++) w[j / 4] |= (uint)k[i + j] << (8 * (j % 4));
                a += w[0]; b += w[1]; c += w[2];
                c ^= b; c -= Rot(b, 14);
                a ^= c; a -= Rot(c, 11);
                b ^= a; b -= Rot(a, 25);
                c ^= b; c -= Rot(b, 16);
                a ^= c; a -= Rot(c, 4);
                b ^= a; b -= Rot(a, 14);
                c ^= b; c -= Rot(b, 24);
            }
            return ((long)b << 32) | c;
        }

        static uint Rot(uint x, int k) { return (x << k) | (x >> (32 - k)); }

        public byte[] ReadFile(MFTEntry e)
        {
            byte[] kept;
            if (_updates.TryGetValue(e.Hash, out kept)) return (byte[])kept.Clone();
            byte[] raw = ReadAt((long)e.Offset + e.HeaderSize, (int)e.CompressedSize);
            if (e.Compressed != 1) return raw;
            var outBuf = new byte[e.UnCompressedSize];
            using (var ds = new DeflateStream(new MemoryStream(raw, 2, raw.Length - 2), CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < outBuf.Length && (n = ds.Read(outBuf, got, outBuf.Length - got)) > 0) got += n;
                if (got != outBuf.Length) throw new InvalidDataException("entry inflates short");
            }
            return outBuf;
        }

        public byte[] ReadFileHeader(long hash)
        {
            MFTEntry e;
            if (!Enteries.TryGetValue(hash, out e)) return null;
            return ReadAt((long)e.Offset, (int)e.HeaderSize);
        }

        byte[] ReadAt(long offset, int count)
        {
            _stream.Position = offset;
            var b = new byte[count];
            int got = 0, n;
            while (got < count && (n = _stream.Read(b, got, count - got)) > 0) got += n;
            if (got != count) throw new EndOfStreamException("myp entry past end of file");
            return b;
        }

        public bool WriteCompressedAssetWithDonorHeader(long hash, byte[] data, MFTEntry donor)
        {
            if (donor == null) return false;
            byte[] hdr;
            try { hdr = ReadAt((long)donor.Offset, (int)donor.HeaderSize); }
            catch (EndOfStreamException) { return false; }
            if (hdr.Length == 0) return false;

            var ms = new MemoryStream();
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                ds.Write(data, 0, data.Length);
            byte[] comp = ms.ToArray();

            long at = _stream.Length;
            _stream.Position = at;
            _stream.Write(hdr, 0, hdr.Length);
            _stream.WriteByte(0x78); _stream.WriteByte(0x9C);
            _stream.Write(comp, 0, comp.Length);

            MFTEntry old;
            bool existing = Enteries.TryGetValue(hash, out old);
            var e = new MFTEntry
            {
                Offset = (ulong)at, HeaderSize = (uint)hdr.Length, CompressedSize = (uint)comp.Length + 2,
                UnCompressedSize = (uint)data.Length, Hash = hash, CRC32 = WarZoneLib.CRC32.ComputeChecksum(comp),
                Compressed = 1, Unk1 = existing ? old.Unk1 : (byte)0,
                MFTEntryOffset = existing ? old.MFTEntryOffset : TakeFreeSlot()
            };
            var bw = new BinaryWriter(_stream, Encoding.ASCII, true);
            _stream.Position = e.MFTEntryOffset;
            bw.Write(e.Offset); bw.Write(e.HeaderSize); bw.Write(e.CompressedSize); bw.Write(e.UnCompressedSize);
            bw.Write(e.Hash); bw.Write(e.CRC32); bw.Write(e.Compressed); bw.Write(e.Unk1);
            if (!existing)
            {
                Header.FileCount++;
                _stream.Position = 24;
                bw.Write(Header.FileCount);
            }
            bw.Flush();
            Enteries[hash] = e;
            _updates.Remove(hash);
            return true;
        }

        // The first free slot; when every table is full, a new table is appended and linked
        // from the last one.
        long TakeFreeSlot()
        {
            if (_freeSlots.Count == 0)
            {
                uint slots = Math.Max(Header.EntriesPerMFT, 1u);
                long table = _stream.Length;
                _stream.Position = table;
                var bw = new BinaryWriter(_stream, Encoding.ASCII, true);
                bw.Write(slots);
                bw.Write(0L);
                bw.Write(new byte[slots * RecordSize]);
                _stream.Position = MFTTables.Count > 0 ? MFTTables[MFTTables.Count - 1].Offset + 4 : 12;
                bw.Write(table);
                bw.Flush();
                MFTTables.Add(new MFTHeader { Offset = table, Length = slots });
                for (int i = 0; i < slots; i++) _freeSlots.Add(table + TableHeaderBytes + (long)i * RecordSize);
            }
            long slot = _freeSlots[0];
            _freeSlots.RemoveAt(0);
            return slot;
        }

        public void UpdateFile(long hash, byte[] data)
        {
            _updates[hash] = data;
        }

        public void Save()
        {
            foreach (var kv in new List<KeyValuePair<long, byte[]>>(_updates))
                WriteCompressedAssetWithDonorHeader(kv.Key, kv.Value, Enteries[kv.Key]);
            _stream.Flush();
        }
    }
}
