/*
 * Persists two-phase-commit prepared branches to an append-only sidecar file and keeps an
 * in-memory map of the branches still awaiting a global decision. GraphPreparedTxnFrameMarshaller
 * defines the byte layout: a file header holding a magic string and format revision, then frames
 * that each carry a marker, sequence index, entry kind, CRC-32 and a length-prefixed payload.
 * GraphPreparedTxnStore.TryOpen replays the frames through ApplyFrame to rebuild the map, and
 * TryPersistPrepare and TryForget then append frames and update that map under one lock.
 * TryCompact atomically rewrites the file so it holds only the branches still active, renumbered
 * from index 1.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PelraNor.Topology;
using PelraNor.Wal;
using LorrovexWire.IO;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>Binary framing for <c>.mishprep</c> sidecar.</summary>
internal static class GraphPreparedTxnFrameMarshaller
{
    internal const int FileHeaderBytes = GraphPreparedTxnFormatConstants.FileHeaderByteLength;
    internal const uint FormatRevision = GraphPreparedTxnFormatConstants.CurrentFormatRevision;
    /// <summary>
    /// Each frame starts with this value, and TryReadFrame rejects a frame whose first four bytes
    /// differ, so a misaligned read position is caught before any length is trusted.
    /// </summary>
    internal const uint FrameMarker = 0x50455250; // "PREP"
    internal const int FrameFixedOverheadBytes = GraphPreparedTxnFormatConstants.FrameHeaderByteLength;

    /// <summary>
    /// Writes the magic in bytes 0..8 and the revision in bytes 8..12; any remaining header bytes
    /// up to FileHeaderBytes are zeroed.
    /// </summary>
    internal static void WriteFileHeader(Span<byte> destination)
    {
        if (destination.Length < FileHeaderBytes)
        {
            throw new ArgumentException("Destination too small for prepared-txn header.", nameof(destination));
        }

        // Clearing first keeps reserved header bytes deterministic when a pooled or reused buffer
        // is passed in.
        destination[..FileHeaderBytes].Clear();
        "MISHPREP"u8.CopyTo(destination);
        BinaryPrimitives.WriteUInt32LittleEndian(
            destination[8..12],
            FormatRevision);
    }

    /// <summary>
    /// Checks length, magic and exact revision in that order; any revision other than the current
    /// one is rejected rather than read with a guessed layout.
    /// </summary>
    internal static Result TryValidateFileHeader(ReadOnlySpan<byte> source)
    {
        if (source.Length < FileHeaderBytes)
        {
            return Result.Error(GraphErrors.TxnPrep(
                "Prepared-txn sidecar too small for header."));
        }

        if (!source[..8].SequenceEqual("MISHPREP"u8))
        {
            return Result.Error(GraphErrors.TxnPrep(
                "Invalid prepared-txn magic (expected MISHPREP)."));
        }

        var revision = BinaryPrimitives.ReadUInt32LittleEndian(source[8..12]);
        if (revision != FormatRevision)
        {
            return Result.Error(GraphErrors.TxnPrep(
                $"Unsupported prepared-txn format_revision {revision}."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Layout is marker at 0, index at 4, kind at 12, two reserved bytes at 14, CRC-32 of the
    /// payload at 16, payload length at 20 and the payload at FrameFixedOverheadBytes; returns the
    /// total bytes written.
    /// </summary>
    internal static int WriteFrame(
        Span<byte> destination,
        ulong index,
        GraphPreparedTxnEntryKind kind,
        ReadOnlySpan<byte> payload)
    {
        if (destination.Length < FrameFixedOverheadBytes + payload.Length)
        {
            throw new ArgumentException("Destination too small for prepared-txn frame.", nameof(destination));
        }

        BinaryPrimitives.WriteUInt32LittleEndian(destination, FrameMarker);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], index);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[12..], (ushort)kind);
        // The reserved field is written as zero and is not checked by TryReadFrame.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[14..], 0);
        var crc = Crc32.HashToUInt32(payload);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], (uint)payload.Length);
        payload.CopyTo(destination[FrameFixedOverheadBytes..]);

        return FrameFixedOverheadBytes + payload.Length;
    }

    /// <summary>
    /// Validates one frame at the start of source and reports its size through consumed, which
    /// stays 0 on any error so the caller cannot advance past a bad frame.
    /// </summary>
    internal static Result<(ulong Index, GraphPreparedTxnEntryKind Kind, byte[] Payload)> TryReadFrame(
        ReadOnlySpan<byte> source,
        out int consumed)
    {
        consumed = 0;
        if (source.Length < FrameFixedOverheadBytes)
        {
            return Result.Error<(ulong, GraphPreparedTxnEntryKind, byte[])>(GraphErrors.TxnPrep(
                "Prepared-txn frame truncated."));
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(source) != FrameMarker)
        {
            return Result.Error<(ulong, GraphPreparedTxnEntryKind, byte[])>(GraphErrors.TxnPrep(
                "Invalid prepared-txn frame marker."));
        }

        var index = BinaryPrimitives.ReadUInt64LittleEndian(source[4..]);
        var kindRaw = BinaryPrimitives.ReadUInt16LittleEndian(source[12..]);
        var expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(source[16..]);
        var payloadLen = BinaryPrimitives.ReadUInt32LittleEndian(source[20..]);
        // Capping the length at int.MaxValue / 4 (536,870,911) keeps the int cast and the addition
        // of the fixed overhead below from overflowing.
        if (payloadLen > int.MaxValue / 4)
        {
            return Result.Error<(ulong, GraphPreparedTxnEntryKind, byte[])>(GraphErrors.TxnPrep(
                "Prepared-txn payload too large."));
        }

        var total = FrameFixedOverheadBytes + (int)payloadLen;
        if (source.Length < total)
        {
            return Result.Error<(ulong, GraphPreparedTxnEntryKind, byte[])>(GraphErrors.TxnPrep(
                "Prepared-txn frame payload truncated."));
        }

        var payload = source.Slice(FrameFixedOverheadBytes, (int)payloadLen);
        // The CRC covers only the payload; header fields such as the index are guarded only by the
        // marker and the later index-sequence check in TryOpen.
        if (Crc32.HashToUInt32(payload) != expectedCrc)
        {
            return Result.Error<(ulong, GraphPreparedTxnEntryKind, byte[])>(GraphErrors.TxnPrep(
                "Prepared-txn frame CRC mismatch."));
        }

        // Only raw kind values 1 and 2 are accepted, which lets ApplyFrame treat anything that is
        // not Prepare as a forget entry.
        if (kindRaw is not (1 or 2))
        {
            return Result.Error<(ulong, GraphPreparedTxnEntryKind, byte[])>(GraphErrors.TxnPrep(
                $"Unsupported prepared-txn entry kind {kindRaw}."));
        }

        consumed = total;
        // The payload is copied out because source is a slice of the whole file buffer.
        return Result.Success<(ulong, GraphPreparedTxnEntryKind, byte[])>((index, (GraphPreparedTxnEntryKind)kindRaw, payload.ToArray()));
    }
}

/// <summary>
/// Append-only prepared-txn sidecar with a small in-memory map of prepared branches pending global commit/abort.
/// </summary>
public sealed class GraphPreparedTxnStore
{
    /// <summary>
    /// Guards _active, _nextIndex and every append or rewrite of the file, so frame indexes are
    /// written in the same order they are assigned.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<PreparedKey, GraphPreparedTxnBranchSnapshot> _active = [];
    private readonly IFileAccessPort _files;
    private readonly string _path;
    /// <summary>
    /// Index to give the next appended frame; starts at 1 and equals the count of frames in the
    /// file plus one.
    /// </summary>
    private ulong _nextIndex;

    private GraphPreparedTxnStore(
        IFileAccessPort files,
        string path,
        ulong nextIndex,
        Dictionary<PreparedKey, GraphPreparedTxnBranchSnapshot> active)
    {
        _files = files;
        _path = path;
        _nextIndex = nextIndex;
        // Entries are copied so the store does not share the dictionary built during replay.
        foreach (var (key, value) in active)
        {
            _active[key] = value;
        }
    }

    public string Path => _path;

    /// <summary>
    /// Derives the sidecar name by suffixing the database path, e.g. "graph.db" becomes
    /// "graph.db.mishprep".
    /// </summary>
    public static string ResolvePath(string databaseFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        return databaseFilePath + ".mishprep";
    }

    public static Result<GraphPreparedTxnStore> TryOpen(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Error<GraphPreparedTxnStore>(GraphErrors.Path("Prepared-txn sidecar path is required."));
        }

        try
        {
            // A missing or empty file is treated as a fresh store: a header is written atomically
            // and no branches are active.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
            {
                var header = new byte[GraphPreparedTxnFrameMarshaller.FileHeaderBytes];
                GraphPreparedTxnFrameMarshaller.WriteFileHeader(header);
                files.WriteAllBytesAtomic(path, header);
                return Result.Success<GraphPreparedTxnStore>(new GraphPreparedTxnStore(
                    files,
                    path,
                    nextIndex: 1,
                    new Dictionary<PreparedKey, GraphPreparedTxnBranchSnapshot>()));
            }

            var bytes = files.ReadAllBytes(path);
            var headerCheck = GraphPreparedTxnFrameMarshaller.TryValidateFileHeader(bytes);
            if (headerCheck.IsError(out var headerErr))
            {
                return Result.Error<GraphPreparedTxnStore>(headerErr);
            }

            var pos = GraphPreparedTxnFrameMarshaller.FileHeaderBytes;
            var nextIndex = 1UL;
            var active = new Dictionary<PreparedKey, GraphPreparedTxnBranchSnapshot>();
            // Replays frames in file order; any bad frame, including a torn final one, fails the
            // whole open instead of dropping the tail.
            while (pos < bytes.Length)
            {
                var readResult = GraphPreparedTxnFrameMarshaller.TryReadFrame(bytes.AsSpan(pos), out var consumed);
                if (!readResult.IsSuccess(out var frame, out var frameErr))
                {
                    return Result.Error<GraphPreparedTxnStore>(frameErr);
                }

                // Indexes must run 1, 2, 3 with no gaps; a file holding frames 1, 2 and 4 fails
                // with "expected 3, got 4".
                if (frame.Index != nextIndex)
                {
                    return Result.Error<GraphPreparedTxnStore>(GraphErrors.TxnPrep(
                        $"Prepared-txn index gap: expected {nextIndex}, got {frame.Index}."));
                }

                var apply = ApplyFrame(active, frame.Kind, frame.Payload);
                if (apply.IsError(out var applyErr))
                {
                    return Result.Error<GraphPreparedTxnStore>(applyErr);
                }

                nextIndex++;
                pos += consumed;
            }

            // After the loop nextIndex is one past the last replayed frame, so the next append
            // continues the sequence.
            return Result.Success<GraphPreparedTxnStore>(new GraphPreparedTxnStore(files, path, nextIndex, active));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphPreparedTxnStore>(GraphErrors.TxnPrep(ex.Message));
        }
    }

    /// <summary>
    /// Returns a fresh array of the snapshots under the lock; AsImmutableArray wraps it without
    /// another copy, and ordering follows dictionary enumeration.
    /// </summary>
    public ImmutableArray<GraphPreparedTxnBranchSnapshot> CaptureActiveBranches()
    {
        lock (_gate)
        {
            if (_active.Count == 0)
            {
                return ImmutableArray<GraphPreparedTxnBranchSnapshot>.Empty;
            }

            var list = _active.Values.ToArray();
            return ImmutableCollectionsMarshal.AsImmutableArray(list);
        }
    }

    /// <summary>
    /// Encodes the request before taking the lock so the slow step does not block other callers;
    /// the frame is appended before the map is updated, so the map gains a branch only after its
    /// frame is written.
    /// </summary>
    public Result TryPersistPrepare(GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var encoded = GraphTxnPrepareCodec.TryEncode(request);
        if (!encoded.IsSuccess(out var payload, out var status))
        {
            return Result.Error(GraphErrors.TxnPrep(status.Message));
        }

        // A default Frames array is normalised to Empty so later callers can enumerate the
        // snapshot without a default check.
        var frames = request.Frames.IsDefault ? ImmutableArray<(GraphWalPayloadKind, byte[])>.Empty : request.Frames;
        var snapshot = new GraphPreparedTxnBranchSnapshot(
            request.CoordinatorNodeId,
            request.CoordinatorTxnId,
            request.PartitionId,
            frames);

        lock (_gate)
        {
            var key = new PreparedKey(request.CoordinatorNodeId.Value, request.CoordinatorTxnId);
            // A repeated prepare for the same coordinator and txn id succeeds without appending,
            // and the snapshot already held is kept.
            if (_active.ContainsKey(key))
            {
                return Result.Success();
            }

            var append = AppendUnlocked(GraphPreparedTxnEntryKind.Prepare, payload);
            if (append.IsError(out var appendStatus))
            {
                return Result.Error(appendStatus);
            }

            _active[key] = snapshot;
            return Result.Success();
        }
    }

    /// <summary>
    /// Appends a forget frame whose payload is an encoded commit request, which ApplyFrame decodes
    /// on replay; the frame is written even when the key is not active, and the map is only changed
    /// after the append succeeds.
    /// </summary>
    public Result TryForget(GraphNodeId coordinatorNodeId, ulong coordinatorTxnId)
    {
        var payload = GraphTxnCoordCodec.EncodeCommit(new GraphTxnCommitRequest(coordinatorNodeId, coordinatorTxnId));

        lock (_gate)
        {
            var key = new PreparedKey(coordinatorNodeId.Value, coordinatorTxnId);
            var append = AppendUnlocked(GraphPreparedTxnEntryKind.Forget, payload);
            if (append.IsError(out var appendStatus))
            {
                return Result.Error(appendStatus);
            }

            _active.Remove(key);
            return Result.Success();
        }
    }

    /// <summary>
    /// Rebuilds the file as the header plus one Prepare frame per active branch, dropping forget
    /// frames and prepares that were already forgotten; with no active branches the file becomes
    /// just the header.
    /// </summary>
    public Result TryCompact()
    {
        lock (_gate)
        {
            try
            {
                var survivors = new List<byte[]>(_active.Count);
                foreach (var snapshot in _active.Values)
                {
                    // Each snapshot is re-encoded as a prepare request so the rewritten file
                    // replays through the same ApplyFrame path as the original prepares.
                    var encoded = GraphTxnPrepareCodec.TryEncode(new GraphTxnPrepareRequest(
                        snapshot.PartitionId,
                        snapshot.CoordinatorNodeId,
                        snapshot.CoordinatorTxnId,
                        snapshot.Frames.IsDefault
                            ? ImmutableArray<(GraphWalPayloadKind Kind, byte[] Body)>.Empty
                            : snapshot.Frames));
                    if (!encoded.IsSuccess(out var payload, out var status))
                    {
                        return Result.Error(GraphErrors.TxnPrep(status.Message));
                    }

                    survivors.Add(payload);
                }

                var fileLen = GraphPreparedTxnFrameMarshaller.FileHeaderBytes;
                foreach (var payload in survivors)
                {
                    // Overflow here throws OverflowException, which the catch below does not
                    // handle, so it reaches the caller.
                    checked
                    {
                        fileLen += GraphPreparedTxnFrameMarshaller.FrameFixedOverheadBytes + payload.Length;
                    }
                }

                var image = new byte[fileLen];
                GraphPreparedTxnFrameMarshaller.WriteFileHeader(image);
                var offset = GraphPreparedTxnFrameMarshaller.FileHeaderBytes;
                ulong nextIndex = 1;
                foreach (var payload in survivors)
                {
                    var frameTotal = GraphPreparedTxnFrameMarshaller.FrameFixedOverheadBytes + payload.Length;
                    GraphPreparedTxnFrameMarshaller.WriteFrame(
                        image.AsSpan(offset, frameTotal),
                        nextIndex,
                        GraphPreparedTxnEntryKind.Prepare,
                        payload);
                    offset += frameTotal;
                    nextIndex++;
                }

                // The counter is reset only after the atomic write succeeds, so a failed write
                // leaves both the old file and the old index sequence in place.
                _files.WriteAllBytesAtomic(_path, image);
                _nextIndex = nextIndex;
                return Result.Success();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Error(GraphErrors.TxnPrep(ex.Message));
            }
        }
    }

    /// <summary>
    /// Callers must hold _gate; the index is advanced only after the append returns, so a failed
    /// append leaves the same index for the next attempt.
    /// </summary>
    private Result AppendUnlocked(GraphPreparedTxnEntryKind kind, ReadOnlySpan<byte> payload)
    {
        try
        {
            var frame = new byte[GraphPreparedTxnFrameMarshaller.FrameFixedOverheadBytes + payload.Length];
            var index = _nextIndex;
            GraphPreparedTxnFrameMarshaller.WriteFrame(frame, index, kind, payload);
            _files.AppendAllBytes(_path, frame);
            _nextIndex = index + 1;
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(GraphErrors.TxnPrep(ex.Message));
        }
    }

    /// <summary>
    /// Applies one replayed frame to the map: a Prepare entry adds or replaces the branch for its
    /// key, and any other kind is decoded as a commit request and removes that key, with no error
    /// if it is absent.
    /// </summary>
    private static Result ApplyFrame(
        Dictionary<PreparedKey, GraphPreparedTxnBranchSnapshot> active,
        GraphPreparedTxnEntryKind kind,
        byte[] payload)
    {
        if (kind == GraphPreparedTxnEntryKind.Prepare)
        {
            var decoded = GraphTxnPrepareCodec.TryDecode(payload);
            if (!decoded.IsSuccess(out var prepare, out var decodeStatus))
            {
                return Result.Error(GraphErrors.TxnPrep(decodeStatus.Message));
            }

            var frames = prepare.Frames.IsDefault
                ? ImmutableArray<(GraphWalPayloadKind, byte[])>.Empty
                : prepare.Frames;
            var key = new PreparedKey(prepare.CoordinatorNodeId.Value, prepare.CoordinatorTxnId);
            active[key] = new GraphPreparedTxnBranchSnapshot(
                prepare.CoordinatorNodeId,
                prepare.CoordinatorTxnId,
                prepare.PartitionId,
                frames);
            return Result.Success();
        }

        var forgetDecoded = GraphTxnCoordCodec.TryDecodeCommit(payload);
        if (!forgetDecoded.IsSuccess(out var commit, out var commitStatus))
        {
            return Result.Error(GraphErrors.TxnPrep(commitStatus.Message));
        }

        active.Remove(new PreparedKey(commit.CoordinatorNodeId.Value, commit.CoordinatorTxnId));
        return Result.Success();
    }

    /// <summary>
    /// Identifies a branch by coordinator node id string and coordinator txn id; equality and
    /// hashing both use ordinal string comparison so they stay consistent for dictionary lookups.
    /// </summary>
    private readonly record struct PreparedKey(string CoordinatorNodeId, ulong CoordinatorTxnId)
    {
        public bool Equals(PreparedKey other) =>
            string.Equals(CoordinatorNodeId, other.CoordinatorNodeId, StringComparison.Ordinal)
            && CoordinatorTxnId == other.CoordinatorTxnId;

        public override int GetHashCode() =>
            HashCode.Combine(StringComparer.Ordinal.GetHashCode(CoordinatorNodeId), CoordinatorTxnId);
    }
}
