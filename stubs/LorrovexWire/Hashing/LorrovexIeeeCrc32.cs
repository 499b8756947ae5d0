// Stand-in for the unpublished LorrovexWire package: its IEEE CRC-32, handed on to System.IO.Hashing.
using System.IO.Hashing;

namespace LorrovexWire.Hashing;

public static class LorrovexIeeeCrc32
{
    /// <summary>IEEE 802.3 CRC-32 (reflected polynomial 0xEDB88320) of <paramref name="data"/>.</summary>
    public static uint Compute(ReadOnlySpan<byte> data) => Crc32.HashToUInt32(data);
}
