/*
 * Prepare request: target partition, coordinator node and transaction id, plus ordered kind-tagged
 * WAL frame payloads.
 */
namespace PelraNor.Storage;

using System.Collections.Immutable;
using PelraNor.Topology;
using PelraNor.Wal;

public sealed record GraphTxnPrepareRequest(
    GraphPartitionId PartitionId,
    GraphNodeId CoordinatorNodeId,
    ulong CoordinatorTxnId,
    ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)> Frames);
