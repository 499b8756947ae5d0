/*
 * Exercises the prepared-branch sidecar in the same way. Branches persisted through one opened
 * store are checked in memory and again after the same file is reopened. The tests cover
 * duplicates, the RPC size limit, forgetting, compaction and each kind of on-disk damage.
 */
using System.Collections.Immutable;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage.Tests;

public sealed class GraphPreparedTxnStoreTests : SidecarTest
{
    private static readonly GraphNodeId Coordinator = new("node-a");

    /// <summary>
    /// Frames are kind and body pairs. Their bodies are compared as hex strings because byte arrays
    /// inside tuples compare by reference.
    /// </summary>
    private static readonly ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)> Frames =
        [(GraphWalPayloadKind.BeginTxn, [1]), (GraphWalPayloadKind.UpsertVertex, [7, 8, 9])];

    private string SidecarPath => GraphPreparedTxnStore.ResolvePath(Database);

    [Fact]
    public void OpenWritesHeaderThenReplaysPreparedBranches()
    {
        Assert.Equal(Database + ".mishprep", SidecarPath);
        File.WriteAllBytes(SidecarPath, []);
        var store = Open();
        // Same header layout as the coordinator sidecar, with the magic MISHPREP.
        Assert.Equal([.. "MISHPREP"u8, 1, 0, 0, 0, 0, 0, 0, 0], File.ReadAllBytes(SidecarPath));
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 5)).IsError(out _));

        var branch = Assert.Single(Open().CaptureActiveBranches());

        // A replayed branch keeps its coordinator node, coordinator txn id and partition, which
        // here are node-a, 5 and 3.
        Assert.Equal((Coordinator, 5UL, new GraphPartitionId(3)), (branch.CoordinatorNodeId, branch.CoordinatorTxnId, branch.PartitionId));
        Assert.Equal(
            Frames.Select(frame => (frame.Kind, Convert.ToHexString(frame.Payload))),
            branch.Frames.Select(frame => (frame.Kind, Convert.ToHexString(frame.Body))));
    }

    [Fact]
    public void PrepareAppendsOnceForTheSameCoordinatorTxn()
    {
        var store = Open();
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 5)).IsError(out _));
        var length = new FileInfo(SidecarPath).Length;

        // Repeating the prepare for the same coordinator and txn reports success, but it adds no
        // bytes and no second branch.
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 5)).IsError(out _));

        Assert.Equal(length, new FileInfo(SidecarPath).Length);
        Assert.Equal(5UL, Assert.Single(store.CaptureActiveBranches()).CoordinatorTxnId);
    }

    [Fact]
    public void PrepareOverOneMebibyteIsRefusedAndNotWritten()
    {
        var store = Open();
        // A single body of 1,048,576 bytes is enough for the request to be refused. The store then
        // holds no branch, and the file keeps only its 16-byte header.
        var huge = new GraphTxnPrepareRequest(
            new GraphPartitionId(3), Coordinator, 5, [(GraphWalPayloadKind.UpsertVertex, new byte[1024 * 1024])]);

        Assert.True(store.TryPersistPrepare(huge).IsError(out var error));

        Assert.Equal("Txn prepare payload exceeds RPC max length.", error.Message);
        Assert.Empty(store.CaptureActiveBranches());
        Assert.Equal(16, new FileInfo(SidecarPath).Length);
    }

    [Fact]
    public void ForgetDropsTheBranchAlsoAfterReopen()
    {
        var store = Open();
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 5)).IsError(out _));
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 6)).IsError(out _));

        // Branches are forgotten by coordinator node and txn id together.
        Assert.False(store.TryForget(Coordinator, 5).IsError(out _));

        Assert.Equal(6UL, Assert.Single(store.CaptureActiveBranches()).CoordinatorTxnId);
        Assert.Equal(6UL, Assert.Single(Open().CaptureActiveBranches()).CoordinatorTxnId);
    }

    [Fact]
    public void CompactKeepsOnlyPreparedBranchesAndLaterAppendsContinue()
    {
        var store = Open();
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 5)).IsError(out _));
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 6)).IsError(out _));
        Assert.False(store.TryForget(Coordinator, 5).IsError(out _));
        // The length is taken after txn 5 is forgotten. Compaction keeps only txn 6, and the test
        // expects the file to get shorter.
        var before = new FileInfo(SidecarPath).Length;

        Assert.False(store.TryCompact().IsError(out _));
        Assert.True(new FileInfo(SidecarPath).Length < before);
        Assert.Equal(6UL, Assert.Single(Open().CaptureActiveBranches()).CoordinatorTxnId);

        // An append through the same store after compaction must still be read back on reopen
        // together with txn 6. The ids are sorted because replay order is not asserted.
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 7)).IsError(out _));
        Assert.Equal([6UL, 7UL], Open().CaptureActiveBranches().Select(branch => branch.CoordinatorTxnId).Order());
    }

    [Theory]
    [InlineData("bad magic", "Invalid prepared-txn magic (expected MISHPREP).")]
    [InlineData("unknown revision", "Unsupported prepared-txn format_revision 254.")]
    [InlineData("bad frame marker", "Invalid prepared-txn frame marker.")]
    [InlineData("CRC mismatch", "Prepared-txn frame CRC mismatch.")]
    [InlineData("truncated frame", "Prepared-txn frame payload truncated.")]
    [InlineData("index gap", "Prepared-txn index gap: expected 1, got 2.")]
    public void DamagedSidecarIsRefusedOnOpen(string damage, string message)
    {
        var store = Open();
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 5)).IsError(out _));
        // The first frame's size is the file length minus the 16-byte header. "index gap" uses it
        // to drop that frame.
        var firstFrameLength = (int)new FileInfo(SidecarPath).Length - 16;
        Assert.False(store.TryPersistPrepare(Prepare(txnId: 6)).IsError(out _));
        File.WriteAllBytes(SidecarPath, Damage(File.ReadAllBytes(SidecarPath), damage, firstFrameLength));

        Assert.False(GraphPreparedTxnStore.TryOpen(Files, SidecarPath).IsSuccess(out _, out var error));

        Assert.Equal(message, error.Message);
    }

    /// <summary>
    /// Only the txn id varies. Partition 3 and coordinator node-a stay fixed.
    /// </summary>
    private static GraphTxnPrepareRequest Prepare(ulong txnId) =>
        new(new GraphPartitionId(3), Coordinator, txnId, Frames);

    private GraphPreparedTxnStore Open()
    {
        Assert.True(GraphPreparedTxnStore.TryOpen(Files, SidecarPath).IsSuccess(out var store, out var error), error?.Message);
        return store;
    }
}
