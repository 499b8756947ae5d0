/*
 * Turns a coordinator node id and a transaction id into a byte payload and back. The layout is a
 * 2-byte little-endian length, the UTF-8 node id bytes, then an 8-byte little-endian transaction
 * id. Commit and abort requests share this exact layout, so the payload alone does not say which
 * one it is and the receiver must already know. Decoding reads the fields in order and reports a
 * short payload, a blank node id or extra bytes as an error Result instead of throwing.
 */
namespace PelraNor.Storage;

using System.Buffers.Binary;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Topology;

internal static class GraphTxnCoordCodec
{
    public static byte[] Encode(GraphNodeId coordinator, ulong txnId)
    {
        var nodeBytes = Encoding.UTF8.GetBytes(coordinator.Value);
        // Size is the 2-byte length prefix plus the node bytes plus 8 bytes for the id. For a node
        // id of "n1" that is 2 + 2 + 8 = 12 bytes.
        var buffer = new byte[2 + nodeBytes.Length + 8];
        var offset = 0;
        WriteBytes(buffer, ref offset, nodeBytes);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset), txnId);
        return buffer;
    }

    public static byte[] EncodeCommit(GraphTxnCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Encode(request.CoordinatorNodeId, request.CoordinatorTxnId);
    }

    public static Result<GraphTxnCommitRequest> TryDecodeCommit(ReadOnlySpan<byte> payload)
    {
        // Commit and abort decoding both go through the shared decoder and only change which
        // record is built.
        var decoded = TryDecode(payload);
        if (!decoded.IsSuccess(out var decodedValue, out var error))
        {
            return Result.Error<GraphTxnCommitRequest>(error);
        }

        return Result.Success(new GraphTxnCommitRequest(decodedValue.nodeId, decodedValue.txnId));
    }

    public static byte[] EncodeAbort(GraphTxnAbortRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Encode(request.CoordinatorNodeId, request.CoordinatorTxnId);
    }

    public static Result<GraphTxnAbortRequest> TryDecodeAbort(ReadOnlySpan<byte> payload)
    {
        var decoded = TryDecode(payload);
        if (!decoded.IsSuccess(out var decodedValue, out var error))
        {
            return Result.Error<GraphTxnAbortRequest>(error);
        }

        return Result.Success(new GraphTxnAbortRequest(decodedValue.nodeId, decodedValue.txnId));
    }

    public static Result<(GraphNodeId nodeId, ulong txnId)> TryDecode(ReadOnlySpan<byte> payload)
    {
        var offset = 0;
        if (!TryReadNodeId(payload, ref offset, out var nodeId, out var nodeError)
            || !TryReadUInt64(payload, ref offset, out var txnId))
        {
            // A failed node id read leaves its own error. If only the transaction id read fails,
            // nodeError is still null, so the generic truncation error is used.
            return Result.Error<(GraphNodeId, ulong)>(nodeError ?? Truncated("coord txn"));
        }

        // The payload must be used up exactly. Any extra bytes make the whole payload fail to
        // decode.
        if (offset != payload.Length)
        {
            return Result.Error<(GraphNodeId, ulong)>(Trailing("coord txn"));
        }

        return Result.Success((nodeId, txnId));
    }

    private static void WriteBytes(byte[] buffer, ref int offset, byte[] value)
    {
        // Writes the length prefix first, then the bytes, and moves the offset past both.
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), (ushort)value.Length);
        offset += 2;
        value.CopyTo(buffer.AsSpan(offset));
        offset += value.Length;
    }

    private static bool TryReadUInt64(ReadOnlySpan<byte> payload, ref int offset, out ulong value)
    {
        // The offset moves only on success, so a failed read leaves it where it was.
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
        // Both the prefix and the body are bounds-checked before they are read, so a short payload
        // returns an error instead of throwing.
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

        var value = Encoding.UTF8.GetString(payload.Slice(offset, length));
        offset += length;
        // An empty node id, or one made only of whitespace, is rejected even when its bytes are
        // all present.
        if (string.IsNullOrWhiteSpace(value))
        {
            error = GraphErrors.RaftRpc("Txn RPC node id is blank.");
            return false;
        }

        nodeId = new GraphNodeId(value);
        return true;
    }

    private static SimpleError Truncated(string what) =>
        new($"Txn RPC {what} payload truncated.", "MGR_RAFT_RPC", ErrorSeverity.Error);

    private static SimpleError Trailing(string what) =>
        new($"Txn RPC {what} payload has trailing bytes.", "MGR_RAFT_RPC", ErrorSeverity.Error);
}
