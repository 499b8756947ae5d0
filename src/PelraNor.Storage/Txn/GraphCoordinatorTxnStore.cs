/*
 * Keeps a durable, append-only log of coordinator transaction decisions in a sidecar file,
 * together with an in-memory map of the decisions still active. TryOpen either creates the file
 * with only a header, or replays every frame in order through ApplyFrame to rebuild the map and
 * the next frame index. TryPersistCommitDecided and TryPersistRemotesDone record the two phases,
 * and TryForget drops an entry. Each of them appends one frame under the lock before it updates
 * the map, so memory never shows a step whose frame failed to append. Frame indices start at 1 and
 * must run without gaps.
 */
using System.Collections.Immutable;
using PelraNor.Topology;
using PelraNor.Wal;
using LorrovexWire.IO;
using Robotico.Result;

namespace PelraNor.Storage;

public sealed class GraphCoordinatorTxnStore
{
    private readonly IFileAccessPort _files;
    private readonly string _path;
    /// <summary>
    /// _gate serializes appends and guards both _active and _nextIndex, so frames reach the file in
    /// index order.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<ulong, GraphCoordinatorTxnDecision> _active = [];
    /// <summary>
    /// Holds the index the next appended frame will carry, which is one past the last frame written
    /// or replayed.
    /// </summary>
    private ulong _nextIndex;

    private GraphCoordinatorTxnStore(IFileAccessPort files, string path, ulong nextIndex, Dictionary<ulong,
        GraphCoordinatorTxnDecision> active)
    {
        _files = files;
        _path = path;
        _nextIndex = nextIndex;
        // Entries are copied into the store's own dictionary, so later changes to the argument do
        // not reach the store.
        foreach (var (txnId, decision) in active)
            _active[txnId] = decision;
    }

    public string Path => _path;

    public static string ResolvePath(string databaseFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        // For example, "graph.db" gives "graph.db.mishcdec".
        return databaseFilePath + ".mishcdec";
    }

    public static Result<GraphCoordinatorTxnStore> TryOpen(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (string.IsNullOrWhiteSpace(path))
            return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.Path("Coordinator-decision sidecar path is required."));

        try
        {
            // A missing or zero-length file is treated as new: a header is written atomically, and
            // numbering starts at 1 with no active decisions.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
            {
                var header = new byte[GraphCoordinatorTxnFormatConstants.FileHeaderByteLength];
                GraphCoordinatorTxnFrameMarshaller.WriteFileHeader(header);
                files.WriteAllBytesAtomic(path, header);
                return Result.Success(new GraphCoordinatorTxnStore(files, path, 1,
                    new Dictionary<ulong, GraphCoordinatorTxnDecision>()));
            }

            var bytes = files.ReadAllBytes(path);
            if (GraphCoordinatorTxnFrameMarshaller.TryValidateFileHeader(bytes).IsError(out var headerError))
                return Result.Error<GraphCoordinatorTxnStore>(headerError);

            var offset = GraphCoordinatorTxnFormatConstants.FileHeaderByteLength;
            // Frames must be numbered 1, 2, 3 and so on. After three frames are replayed, expected
            // is 4.
            ulong expected = 1;
            var active = new Dictionary<ulong, GraphCoordinatorTxnDecision>();
            while (offset < bytes.Length)
            {
                // Any frame that fails to read, including a cut-off last frame, fails the whole
                // open, and no frame is skipped.
                var frameResult = GraphCoordinatorTxnFrameMarshaller.TryReadFrame(bytes.AsSpan(offset), out var consumed);
                if (!frameResult.IsSuccess(out var frame, out var frameError))
                    return Result.Error<GraphCoordinatorTxnStore>(frameError);
                if (frame.Index != expected)
                    return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCdec(
                        $"Coordinator-decision index gap: expected {expected}, got {frame.Index}."));
                if (ApplyFrame(active, frame.Kind, frame.Payload).IsError(out var applyError))
                    return Result.Error<GraphCoordinatorTxnStore>(applyError);
                expected++;
                offset += consumed;
            }

            // expected now holds one past the last replayed index and becomes _nextIndex.
            return Result.Success(new GraphCoordinatorTxnStore(files, path, expected, active));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become an error Result; other exceptions propagate to the
            // caller.
            return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCdec(ex.Message));
        }
    }

    public ImmutableArray<GraphCoordinatorTxnDecision> CaptureActiveDecisions()
    {
        lock (_gate)
        {
            // The snapshot is taken under the lock. Its order follows dictionary enumeration and
            // is not sorted.
            return _active.Count == 0
                ? ImmutableArray<GraphCoordinatorTxnDecision>.Empty
                : [.. _active.Values];
        }
    }

    public Result TryPersistCommitDecided(
        ulong coordinatorTxnId,
        IReadOnlyList<GraphNodeId> remoteLeaders,
        IReadOnlyList<(GraphWalPayloadKind Kind, byte[] Payload)> localFrames)
    {
        // Encoding runs outside the lock, and its argument exceptions throw before anything is
        // written.
        var payload = GraphCoordinatorTxnDecisionCodec.Encode(coordinatorTxnId, remoteLeaders, localFrames);
        lock (_gate)
        {
            // Repeating a decision for an id that is already active succeeds without writing, even
            // if it has reached RemotesDone. The new arguments are ignored.
            if (_active.ContainsKey(coordinatorTxnId))
                return Result.Success();
            var append = AppendUnlocked(GraphCoordinatorTxnEntryKind.CommitDecided, payload);
            if (append.IsError(out var appendError))
                return Result.Error(appendError);
            // The map changes only after the frame has been appended, so a failed append leaves
            // memory matching the file.
            _active[coordinatorTxnId] = new GraphCoordinatorTxnDecision(
                coordinatorTxnId,
                [.. remoteLeaders],
                [.. localFrames],
                GraphCoordinatorTxnEntryKind.CommitDecided);
            return Result.Success();
        }
    }

    public Result TryPersistRemotesDone(ulong coordinatorTxnId)
    {
        var payload = GraphCoordinatorTxnDecisionCodec.EncodeTxnId(coordinatorTxnId);
        lock (_gate)
        {
            // RemotesDone needs an earlier CommitDecided that has not been forgotten. A repeated
            // call succeeds without writing a new frame.
            if (!_active.TryGetValue(coordinatorTxnId, out var existing) || existing is null)
                return Result.Error(GraphErrors.TxnCdec($"No active coordinator decision for txn {coordinatorTxnId}."));
            if (existing.Phase == GraphCoordinatorTxnEntryKind.RemotesDone)
                return Result.Success();
            var append = AppendUnlocked(GraphCoordinatorTxnEntryKind.RemotesDone, payload);
            if (append.IsError(out var appendError))
                return Result.Error(appendError);
            // A new decision replaces the old one, keeping its leaders and frames and changing
            // only the phase.
            _active[coordinatorTxnId] = new GraphCoordinatorTxnDecision(
                existing.CoordinatorTxnId,
                existing.RemoteLeaders,
                existing.LocalFrames,
                GraphCoordinatorTxnEntryKind.RemotesDone);
            return Result.Success();
        }
    }

    public Result TryForget(ulong coordinatorTxnId)
    {
        var payload = GraphCoordinatorTxnDecisionCodec.EncodeTxnId(coordinatorTxnId);
        lock (_gate)
        {
            // Forget is appended even for an unknown id. Replaying it then removes nothing, so the
            // call succeeds unless the write fails.
            var append = AppendUnlocked(GraphCoordinatorTxnEntryKind.Forget, payload);
            if (append.IsError(out var appendError))
                return Result.Error(appendError);
            _active.Remove(coordinatorTxnId);
            return Result.Success();
        }
    }

    private Result AppendUnlocked(GraphCoordinatorTxnEntryKind kind, ReadOnlySpan<byte> payload)
    {
        try
        {
            var frame = new byte[GraphCoordinatorTxnFormatConstants.FrameHeaderByteLength + payload.Length];
            // _nextIndex advances only after the append returns, so a failed append does not
            // consume an index.
            var index = _nextIndex;
            GraphCoordinatorTxnFrameMarshaller.WriteFrame(frame, index, kind, payload);
            // Each append writes the header and the payload together in one call.
            _files.AppendAllBytes(_path, frame);
            _nextIndex = index + 1;
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(GraphErrors.TxnCdec(ex.Message));
        }
    }

    /// <summary>
    /// Replays one frame into the map with the same effect the persist methods have while running,
    /// except that a repeated CommitDecided overwrites the entry and resets its phase to
    /// CommitDecided.
    /// </summary>
    private static Result ApplyFrame(
        Dictionary<ulong, GraphCoordinatorTxnDecision> active,
        GraphCoordinatorTxnEntryKind kind,
        byte[] payload)
    {
        if (kind == GraphCoordinatorTxnEntryKind.CommitDecided)
        {
            var decoded = GraphCoordinatorTxnDecisionCodec.TryDecode(payload);
            if (!decoded.IsSuccess(out var decision, out var decodeError))
                return Result.Error(decodeError);
            active[decision.CoordinatorTxnId] = new GraphCoordinatorTxnDecision(
                decision.CoordinatorTxnId,
                decision.RemoteLeaders,
                decision.LocalFrames,
                GraphCoordinatorTxnEntryKind.CommitDecided);
            return Result.Success();
        }

        // Every kind other than CommitDecided carries only the 8-byte id.
        var decodedTxnId = GraphCoordinatorTxnDecisionCodec.TryDecodeTxnId(payload);
        if (!decodedTxnId.IsSuccess(out var txnId, out var txnIdError))
            return Result.Error(txnIdError);
        if (kind == GraphCoordinatorTxnEntryKind.Forget)
        {
            active.Remove(txnId);
            return Result.Success();
        }

        // Any kind that is neither CommitDecided nor Forget is applied as RemotesDone. If its id
        // is not active at that point in the replay, the open fails.
        if (!active.TryGetValue(txnId, out var existing) || existing is null)
            return Result.Error(GraphErrors.TxnCdec($"RemotesDone for unknown coordinator txn {txnId}."));
        active[txnId] = new GraphCoordinatorTxnDecision(
            existing.CoordinatorTxnId,
            existing.RemoteLeaders,
            existing.LocalFrames,
            GraphCoordinatorTxnEntryKind.RemotesDone);
        return Result.Success();
    }
}
