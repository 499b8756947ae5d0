using System.Collections.Immutable;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage;

/// <summary>
/// Opaque prepared branch metadata: coordinator txn identity and captured WAL frame bodies.
/// </summary>
public sealed record GraphPreparedTxnBranchSnapshot(
    GraphNodeId CoordinatorNodeId,
    ulong CoordinatorTxnId,
    GraphPartitionId PartitionId,
    ImmutableArray<(GraphWalPayloadKind Kind, byte[] Body)> Frames);
