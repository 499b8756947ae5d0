/*
 * Names the transaction to commit by coordinator node and id.
 */
namespace PelraNor.Storage;

using PelraNor.Topology;

public sealed record GraphTxnCommitRequest(
    GraphNodeId CoordinatorNodeId,
    ulong CoordinatorTxnId);
