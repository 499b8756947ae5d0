/*
 * Defines the on-disk layout of the coordinator-decision sidecar: a fixed-size file header
 * followed by a run of self-checking frames. WriteFileHeader and TryValidateFileHeader use the
 * same 8-byte ASCII magic and a u32 format revision at offset 8, and any revision other than the
 * current one is refused. Each frame is a header followed by its payload, all little-endian:
 * marker, u64 index, u16 kind, u16 reserved zero, CRC-32 of the payload, and u32 payload length.
 * TryReadFrame checks the marker, length, CRC and kind before it reports how many bytes it used,
 * so a reader can walk frames one after another.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphCoordinatorTxnFrameMarshaller
{
    public static void WriteFileHeader(Span<byte> destination)
    {
        if (destination.Length < GraphCoordinatorTxnFormatConstants.FileHeaderByteLength)
            throw new ArgumentException("Destination too small for coordinator-decision header.", nameof(destination));
        // Clearing first leaves every byte after the magic and revision at zero, so all headers of
        // one revision are byte-identical.
        destination[..GraphCoordinatorTxnFormatConstants.FileHeaderByteLength].Clear();
        "MISHCDEC"u8.CopyTo(destination);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, 4), GraphCoordinatorTxnFormatConstants.CurrentFormatRevision);
    }

    public static Result TryValidateFileHeader(ReadOnlySpan<byte> source)
    {
        if (source.Length < GraphCoordinatorTxnFormatConstants.FileHeaderByteLength)
            return Result.Error(GraphErrors.TxnCdec("Coordinator-decision sidecar too small for header."));
        if (!source[..8].SequenceEqual("MISHCDEC"u8))
            return Result.Error(GraphErrors.TxnCdec("Invalid coordinator-decision magic (expected MISHCDEC)."));
        var rev = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(8, 4));
        return rev != GraphCoordinatorTxnFormatConstants.CurrentFormatRevision
            ? Result.Error(GraphErrors.TxnCdec($"Unsupported coordinator-decision format_revision {rev}."))
            : Result.Success();
    }

    public static int WriteFrame(Span<byte> destination, ulong index, GraphCoordinatorTxnEntryKind kind,
            ReadOnlySpan<byte> payload)
    {
        // Callers size the buffer as header length plus payload length. A short buffer is a
        // programming error, so it throws instead of returning a Result.
        if (destination.Length < GraphCoordinatorTxnFormatConstants.FrameHeaderByteLength + payload.Length)
            throw new ArgumentException("Destination too small for coordinator-decision frame.", nameof(destination));
        BinaryPrimitives.WriteUInt32LittleEndian(destination, GraphCoordinatorTxnFormatConstants.FrameMarkerLe);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(4, 8), index);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(12, 2), (ushort)kind);
        // The reserved field is written as zero, and TryReadFrame does not read it back.
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(14, 2), 0);
        // The CRC covers only the payload bytes, not the index or other header fields.
        var crc = Crc32.HashToUInt32(payload);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(16, 4), crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(20, 4), (uint)payload.Length);
        payload.CopyTo(destination[GraphCoordinatorTxnFormatConstants.FrameHeaderByteLength..]);
        // Returns the bytes written, which is the header length plus the payload length.
        return GraphCoordinatorTxnFormatConstants.FrameHeaderByteLength + payload.Length;
    }

    public static Result<(ulong Index, GraphCoordinatorTxnEntryKind Kind, byte[] Payload)> TryReadFrame(ReadOnlySpan<byte> source, out int consumed)
    {
        // consumed stays 0 on every error path and is set only after the frame passes all checks.
        consumed = 0;
        if (source.Length < GraphCoordinatorTxnFormatConstants.FrameHeaderByteLength)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision frame truncated."));
        if (BinaryPrimitives.ReadUInt32LittleEndian(source) != GraphCoordinatorTxnFormatConstants.FrameMarkerLe)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Invalid coordinator-decision frame marker."));
        var index = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(4, 8));
        var kind = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(12, 2));
        var crc = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(16, 4));
        var payloadLen = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(20, 4));
        // The cap keeps the cast to int non-negative, so the total computed next cannot wrap.
        if (payloadLen > 536870911u)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision payload length invalid."));
        var total = GraphCoordinatorTxnFormatConstants.FrameHeaderByteLength + (int)payloadLen;
        if (source.Length < total)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision frame payload truncated."));
        var payload = source.Slice(GraphCoordinatorTxnFormatConstants.FrameHeaderByteLength, (int)payloadLen);
        // A damaged or cut-off payload fails here even when its length field looks plausible.
        if (Crc32.HashToUInt32(payload) != crc)
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec("Coordinator-decision frame CRC mismatch."));
        // Only raw kinds 1, 2 and 3 are accepted, and the value is cast to the enum only after
        // this check.
        if (kind is not (1 or 2 or 3))
            return Result.Error<(ulong, GraphCoordinatorTxnEntryKind, byte[])>(GraphErrors.TxnCdec($"Unknown coordinator-decision kind {kind}."));
        consumed = total;
        // The payload is copied out of the span, so the result outlives the caller's buffer.
        return Result.Success((index, (GraphCoordinatorTxnEntryKind)kind, payload.ToArray()));
    }
}
