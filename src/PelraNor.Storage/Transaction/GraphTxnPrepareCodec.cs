/*
 * Serializes a transaction prepare request into one byte payload and parses it back. All numbers
 * are little-endian. The layout is a 4-byte partition id, a length-prefixed UTF-8 coordinator node
 * id, an 8-byte transaction id and a 4-byte frame count. Each frame follows as a 2-byte kind, a
 * 4-byte length and its bytes. Encoding works out the total size before it allocates and returns
 * an error if the size is above MaxPreparePayloadByteLength. Decoding reads the fields in that
 * same order, checks every length against the bytes left and rejects trailing bytes.
 */
namespace PelraNor.Storage;

using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Topology;
using PelraNor.Wal;

internal static class GraphTxnPrepareCodec
{
    public static Result<byte[]> TryEncode(GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A default ImmutableArray is swapped for an empty one, because enumerating a default
        // array throws.
        var frames = request.Frames.IsDefault
            ? ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>.Empty
            : request.Frames;
        var nodeBytes = Encoding.UTF8.GetBytes(request.CoordinatorNodeId.Value);
        // The fixed part is 4 + 2 + 8 + 4 = 18 bytes plus the node bytes, and each frame adds 6
        // header bytes. With node "n1" and one 10-byte frame the total is 18 + 2 + 6 + 10 = 36.
        // Summing in a long keeps the sum from overflowing.
        long byteLength = 4 + 2 + nodeBytes.Length + 8 + 4;
        foreach (var (_, payload) in frames)
        {
            // A null frame payload throws instead of returning an error Result.
            ArgumentNullException.ThrowIfNull(payload);
            byteLength += 2 + 4 + payload.Length;
        }

        // The limit is checked before allocating, so an oversized request never gets a buffer.
        if (byteLength > GraphPreparedTxnFormatConstants.MaxPreparePayloadByteLength)
        {
            return Result.Error<byte[]>(
                GraphErrors.RaftRpc("Txn prepare payload exceeds RPC max length."));
        }

        var buffer = new byte[byteLength];
        var offset = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), request.PartitionId.Value);
        offset += 4;
        WriteBytes(buffer, ref offset, nodeBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset), request.CoordinatorTxnId);
        offset += 8;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), (uint)frames.Length);
        offset += 4;
        foreach (var (kind, payload) in frames)
        {
            // The kind is written as its ushort value.
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), (ushort)kind);
            offset += 2;
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), (uint)payload.Length);
            offset += 4;
            payload.CopyTo(buffer.AsSpan(offset));
            offset += payload.Length;
        }

        return Result.Success(buffer);
    }

    public static Result<GraphTxnPrepareRequest> TryDecode(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        IError? err = null;
        // Only the node id read sets err. If another read is short, err stays null and the generic
        // truncation error is returned.
        if (!TryReadUInt32(payload, ref offset, out var partitionId)
            || !TryReadNodeId(payload, ref offset, out var coordinator, out err)
            || !TryReadUInt64(payload, ref offset, out var txnId)
            || !TryReadUInt32(payload, ref offset, out var frameCount))
        {
            return Result.Error<GraphTxnPrepareRequest>(err ?? Truncated("prepare request"));
        }

        // Capacity is capped by how many 6-byte frame headers could fit in the bytes left, so a
        // huge claimed count cannot force a huge allocation. For example, a count of 1,000,000
        // with 12 bytes left gives capacity 2.
        var capacity = (int)Math.Min(frameCount, (uint)(payload.Length - offset) / (2 + 4));
        var builder = ImmutableArray.CreateBuilder<(GraphWalPayloadKind Kind, byte[] Payload)>(capacity);
        for (uint i = 0; i < frameCount; i++)
        {
            // Each frame's 6-byte header is bounds-checked before it is read.
            if (payload.Length - offset < 2 + 4)
            {
                return Result.Error<GraphTxnPrepareRequest>(Truncated("prepare frame"));
            }

            // Any 16-bit value is accepted here as the kind.
            var kind = (GraphWalPayloadKind)BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
            offset += 2;
            var frameLength = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
            offset += 4;
            // frameLength is never larger than the bytes left, so the later int casts stay in
            // range.
            if (payload.Length - offset < frameLength)
            {
                return Result.Error<GraphTxnPrepareRequest>(
                    Truncated("prepare frame payload"));
            }

            // The frame is copied out of the span, so it stays valid after the caller's buffer
            // goes away.
            var framePayload = payload.Slice(offset, (int)frameLength).ToArray();
            offset += (int)frameLength;
            builder.Add((kind, framePayload));
        }

        // The last frame must end exactly where the payload ends.
        if (offset != payload.Length)
        {
            return Result.Error<GraphTxnPrepareRequest>(Trailing("prepare request"));
        }

        return Result.Success(new GraphTxnPrepareRequest(
            new GraphPartitionId(partitionId),
            coordinator,
            txnId,
            builder.ToImmutable()));
    }

    private static void WriteBytes(byte[] buffer, ref int offset, byte[] value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), (ushort)value.Length);
        offset += 2;
        value.CopyTo(buffer.AsSpan(offset));
        offset += value.Length;
    }

    private static bool TryReadUInt32(ReadOnlySpan<byte> payload, ref int offset, out uint value)
    {
        if (payload.Length - offset < 4)
        {
            value = 0;
            return false;
        }

        value = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
        offset += 4;
        return true;
    }

    private static bool TryReadUInt64(ReadOnlySpan<byte> payload, ref int offset, out ulong value)
    {
        if (payload.Length - offset < 8)
        {
            value = 0;
            return false;
        }

        value = BinaryPrimitives.ReadUInt64LittleEndian(payload[offset..]);
        offset += 8;
        return true;
    }

    private static bool TryReadNodeId(
        ReadOnlySpan<byte> payload,
        ref int offset,
        out GraphNodeId nodeId,
        out IError? error)
    {
        nodeId = default;
        error = null;
        // UTF-8 errors are passed up unchanged. Only the blank check adds a new error.
        if (!TryReadUtf8(payload, ref offset, out var value, out error))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            error = GraphErrors.RaftRpc("Txn RPC node id is blank.");
            return false;
        }

        nodeId = new GraphNodeId(value);
        return true;
    }

    private static bool TryReadUtf8(
        ReadOnlySpan<byte> payload,
        ref int offset,
        out string value,
        out IError? error)
    {
        // On failure value stays empty, and the offset may already have moved past the prefix.
        value = string.Empty;
        error = null;
        if (payload.Length - offset < 2)
        {
            error = Truncated("utf8");
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(payload[offset..]);
        offset += 2;
        if (payload.Length - offset < length)
        {
            error = Truncated("utf8 payload");
            return false;
        }

        value = Encoding.UTF8.GetString(payload.Slice(offset, length));
        offset += length;
        return true;
    }

    private static SimpleError Truncated(string what) =>
        new($"Txn RPC {what} payload truncated.", "MGR_RAFT_RPC", ErrorSeverity.Error);

    private static SimpleError Trailing(string what) =>
        new($"Txn RPC {what} payload has trailing bytes.", "MGR_RAFT_RPC", ErrorSeverity.Error);
}
