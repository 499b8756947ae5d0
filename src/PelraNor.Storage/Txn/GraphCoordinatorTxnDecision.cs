/*
 * Holds one coordinator transaction's recorded state: its id, the remote leaders, the local WAL
 * frames and the phase it reached. The class has no setters, so the store builds a new instance
 * for each phase change instead of editing one.
 */
using System.Collections.Immutable;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage;

public sealed class GraphCoordinatorTxnDecision
{
    public GraphCoordinatorTxnDecision(
        ulong coordinatorTxnId,
        ImmutableArray<GraphNodeId> remoteLeaders,
        ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)> localFrames,
        GraphCoordinatorTxnEntryKind phase)
    {
        CoordinatorTxnId = coordinatorTxnId;
        // Default (uninitialized) arrays become Empty, so readers can enumerate RemoteLeaders and
        // LocalFrames without checking IsDefault first.
        RemoteLeaders    = remoteLeaders.IsDefault ? ImmutableArray<GraphNodeId>.Empty : remoteLeaders;
        LocalFrames      = localFrames.IsDefault ? ImmutableArray<(GraphWalPayloadKind, byte[])>.Empty : localFrames;
        Phase            = phase;
    }

    public ulong CoordinatorTxnId { get; }
    public ImmutableArray<GraphNodeId> RemoteLeaders { get; }
    public ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)> LocalFrames { get; }
    public GraphCoordinatorTxnEntryKind Phase { get; }
}
