/*
 * Turns a coordinator commit decision into a flat little-endian byte layout and reads it back, and
 * also handles a bare 8-byte form that carries only the transaction id. The layout is a u64 txn
 * id, then a u16 leader count with each leader as a u16 byte length plus UTF-8 text, then a u32
 * frame count with each frame as a u16 kind, a u32 length and the raw payload. Encode throws on
 * bad arguments. The decoders return every malformed input as an error Result, so stored bytes can
 * be rejected without exceptions. Decoding is strict: the counts, the lengths and the total size
 * must all match exactly.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphCoordinatorTxnDecisionCodec
{
    public static byte[] Encode(
        ulong coordinatorTxnId,
        IReadOnlyList<GraphNodeId> remoteLeaders,
        IReadOnlyList<(GraphWalPayloadKind Kind, byte[] Payload)> localFrames)
    {
        ArgumentNullException.ThrowIfNull(remoteLeaders);
        ArgumentNullException.ThrowIfNull(localFrames);
        using var ms = new MemoryStream();
        // One 8-byte buffer is reused for every fixed-width field, and narrower fields write only
        // its first 2 or 4 bytes.
        Span<byte> scratch = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(scratch, coordinatorTxnId);
        ms.Write(scratch);
        BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)remoteLeaders.Count);
        ms.Write(scratch[..2]);
        foreach (var leader in remoteLeaders)
            WriteUtf8(ms, scratch, leader.Value);
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)localFrames.Count);
        ms.Write(scratch[..4]);
        foreach (var (kind, payload) in localFrames)
        {
            // A null payload throws before its frame header is written, and everything written so
            // far is only in the local stream, so no partial output escapes.
            ArgumentNullException.ThrowIfNull(payload);
            BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)kind);
            ms.Write(scratch[..2]);
            BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)payload.Length);
            ms.Write(scratch[..4]);
            ms.Write(payload);
        }

        return ms.ToArray();
    }

    public static Result<(ulong CoordinatorTxnId, ImmutableArray<GraphNodeId> RemoteLeaders,
        ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)> LocalFrames)> TryDecode(
        ReadOnlySpan<byte> source)
    {
        var o = 0;
        // 14 bytes is the smallest valid input: the id, the leader count and the frame count, with
        // no leaders and no frames. For example, one leader "ab" and no frames needs 8 + 2 + (2 +
        // 2) + 4 = 18 bytes.
        if (source.Length < 14) // u64 + u16 + u32
            return Result.Error<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>(
                GraphErrors.TxnCdec("Coordinator-decision payload truncated."));

        var txnId = BinaryPrimitives.ReadUInt64LittleEndian(source);
        o += 8;
        var remoteCount = BinaryPrimitives.ReadUInt16LittleEndian(source[o..]);
        o += 2;
        // The leader count is a u16, so this builder's capacity is at most 65535 whatever the
        // input says.
        var leaders = ImmutableArray.CreateBuilder<GraphNodeId>(remoteCount);
        for (var i = 0; i < remoteCount; i++)
        {
            var textBytes = TryReadUtf8(source, o);
            if (!textBytes.IsSuccess(out var tb, out var tbError))
                return Result.Error<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>(tbError);
            leaders.Add(new GraphNodeId(tb.Text));
            // TryReadUtf8 reports the bytes it consumed, including its 2-byte prefix, and that
            // moves the cursor past this leader.
            o += tb.ByteLength;
        }

        // Leader entries have variable length, so the fixed 14-byte check above does not cover the
        // frame count, and it must be checked again here.
        if (o + 4 > source.Length)
            return Result.Error<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>(GraphErrors.TxnCdec("Coordinator-decision frame count truncated."));
        var frameCount = BinaryPrimitives.ReadUInt32LittleEndian(source[o..]);
        o += 4;
        // The count is capped before it sizes the builder, so a corrupt count is rejected before a
        // large allocation is made. Each frame still needs 6 header bytes, which the loop checks.
        if (frameCount > 268435455u)
            return Result.Error<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>(GraphErrors.TxnCdec("Coordinator-decision frame count invalid."));
        var frames = ImmutableArray.CreateBuilder<(GraphWalPayloadKind Kind, byte[] Payload)>((int)frameCount);
        for (var i = 0; i < frameCount; i++)
        {
            if (o + 6 > source.Length)
                return Result.Error<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>(GraphErrors.TxnCdec("Coordinator-decision frame header truncated."));
            var kind = (GraphWalPayloadKind)BinaryPrimitives.ReadUInt16LittleEndian(source[o..]);
            o += 2;
            var len = BinaryPrimitives.ReadUInt32LittleEndian(source[o..]);
            o += 4;
            // The cap keeps the cast to int non-negative. The second test rejects a payload that
            // would run past the end of the input.
            if (len > 536870911u || o + (int)len > source.Length)
                return Result.Error<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>(GraphErrors.TxnCdec("Coordinator-decision frame payload truncated."));
            // ToArray copies the bytes, so the decoded frames do not depend on the caller's span.
            var payload = source.Slice(o, (int)len).ToArray();
            o += (int)len;
            frames.Add((kind, payload));
        }

        // Every byte must be consumed. Leftover bytes mean the input is not exactly one decision,
        // so it is rejected.
        return o != source.Length
            ? Result.Error<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>(GraphErrors.TxnCdec("Coordinator-decision payload has trailing bytes."))
            : Result.Success<(ulong, ImmutableArray<GraphNodeId>, ImmutableArray<(GraphWalPayloadKind, byte[])>)>((txnId,
                leaders.ToImmutable(), frames.ToImmutable()));
    }

    /// <summary>
    /// This is the bare id payload that TryDecodeTxnId reads back. The store uses it for
    /// RemotesDone and Forget entries, which name a transaction without its data.
    /// </summary>
    public static byte[] EncodeTxnId(ulong coordinatorTxnId)
    {
        var buf = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buf, coordinatorTxnId);
        return buf;
    }

    public static Result<ulong> TryDecodeTxnId(ReadOnlySpan<byte> source)
    {
        // Only an exact length is accepted, so 7 or 9 bytes are both errors.
        return source.Length != 8
            ? Result.Error<ulong>(GraphErrors.TxnCdec("Coordinator-decision txn id payload must be 8 bytes."))
            : Result.Success(BinaryPrimitives.ReadUInt64LittleEndian(source));
    }

    private static void WriteUtf8(MemoryStream stream, Span<byte> scratch, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The length prefix is a u16, so a value over 65535 UTF-8 bytes cannot be framed and
        // throws instead of being cut short.
        if (bytes.Length > ushort.MaxValue)
            throw new ArgumentException("UTF-8 value too long for coordinator-decision codec.", nameof(value));
        BinaryPrimitives.WriteUInt16LittleEndian(scratch, (ushort)bytes.Length);
        stream.Write(scratch[..2]);
        stream.Write(bytes);
    }

    private static Result<(string Text, int ByteLength)> TryReadUtf8(ReadOnlySpan<byte> source, int offset)
    {
        if (offset + 2 > source.Length)
            return Result.Error<(string, int)>(GraphErrors.TxnCdec("Coordinator-decision UTF-8 length truncated."));
        var len = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += 2;
        if (offset + len > source.Length)
            return Result.Error<(string, int)>(GraphErrors.TxnCdec("Coordinator-decision UTF-8 payload truncated."));
        // Returns the text and the bytes consumed, which is 2 plus the text length; for a 3-byte
        // name the caller advances 5.
        return Result.Success((Encoding.UTF8.GetString(source.Slice(offset, len)), 2 + len));
    }
}
