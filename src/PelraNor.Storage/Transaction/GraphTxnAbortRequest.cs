/*
 * Names the transaction to abort by coordinator node and id.
 */
namespace PelraNor.Storage;

using PelraNor.Topology;

public sealed record GraphTxnAbortRequest(
    GraphNodeId CoordinatorNodeId,
    ulong CoordinatorTxnId);
