using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage;

public sealed class GraphCoordinatorTxnDecision
{
    public GraphCoordinatorTxnDecision(
            ulong                                                coordinatorTxnId,
            System.Collections.Immutable.ImmutableArray<GraphNodeId>                remoteLeaders,
            System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>                localFrames,
            GraphCoordinatorTxnEntryKind  phase)
    {
        CoordinatorTxnId = coordinatorTxnId;
        RemoteLeaders    = remoteLeaders.IsDefault ? System.Collections.Immutable.ImmutableArray<GraphNodeId>.Empty : remoteLeaders;
        LocalFrames      = localFrames.IsDefault ? System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind, byte[])>.Empty : localFrames;
        Phase            = phase;
    }

    public ulong                                                CoordinatorTxnId { get; }
    public System.Collections.Immutable.ImmutableArray<GraphNodeId>                RemoteLeaders    { get; }
    public System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>                LocalFrames      { get; }
    public GraphCoordinatorTxnEntryKind  Phase            { get; }
}
