using System.Buffers.Binary;
using System.IO.Hashing;
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphCoordinatorTxnFrameMarshaller
{
    public static void WriteFileHeader(Span<byte> destination)
    {
        if (destination.Length < 16)
            throw new ArgumentException("Destination too small for coordinator-decision header.", nameof(destination));
        destination[..16].Clear();
        "MISHCDEC"u8.CopyTo(destination);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, 4), 1u);
    }

    public static Result TryValidateFileHeader(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
            return Result.Error(GraphErrors.TxnCdec("Coordinator-decision sidecar too small for header."));
        if (!source[..8].SequenceEqual("MISHCDEC"u8))
            return Result.Error(GraphErrors.TxnCdec("Invalid coordinator-decision magic (expected MISHCDEC)."));
        var rev = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(8, 4));
        return rev != 1u
            ? Result.Error(GraphErrors.TxnCdec($"Unsupported coordinator-decision format_revision {rev}."))
            : Result.Success();
    }

    public static int WriteFrame(Span<byte> destination, ulong index, GraphCoordinatorTxnEntryKind kind,
            ReadOnlySpan<byte> payload)
    {
        if (destination.Length < 24 + payload.Length)
            throw new ArgumentException("Destination too small for coordinator-decision frame.", nameof(destination));
        BinaryPrimitives.WriteUInt32LittleEndian(destination, 1128612931u);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(4, 8), index);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(12, 2), (ushort)kind);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(14, 2), 0);
        var crc = Crc32.HashToUInt32(payload);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(16, 4), crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(20, 4), (uint)payload.Length);
        payload.CopyTo(destination[24..]);
        return 24 + payload.Length;
    }

    public static Result<(ulong Index, GraphCoordinatorTxnEntryKind Kind, byte[] Payload)> TryReadFrame(ReadOnlySpan<byte> source, out int consumed)
    {
        consumed = 0;
        if (source.Length < 24)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision frame truncated."));
        if (BinaryPrimitives.ReadUInt32LittleEndian(source) != 1128612931u)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Invalid coordinator-decision frame marker."));
        var index = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(4, 8));
        var kind = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(12, 2));
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(16, 4));
        var payloadLen = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(20, 4));
        if (payloadLen > 536870911u)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision payload length invalid."));
        var total = 24 + (int)payloadLen;
        if (source.Length < total)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision frame payload truncated."));
        var payload = source.Slice(24, (int)payloadLen);
        if (Crc32.HashToUInt32(payload) != crc)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision frame CRC mismatch."));
        if (kind is not (1 or 2 or 3))
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec($"Unknown coordinator-decision kind {kind}."));
        consumed = total;
        return Result.Success((index, (GraphCoordinatorTxnEntryKind)kind, payload.ToArray()));
    }
}
