// Stand-in for the archive library's CRC32 class: standard CRC-32, handed on to Crc32.NET.
namespace WarZoneLib
{
    public static class CRC32
    {
        public static uint ComputeChecksum(byte[] data)
        {
            return Force.Crc32.Crc32Algorithm.Compute(data);
        }
    }
}
