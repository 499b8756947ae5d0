/*
 * Exercises the coordinator-decision sidecar through a real file in a temp folder, next to the
 * database path. Each test persists decisions through one opened store. Most tests then open a
 * second store on the same path, so only what reached disk can appear in its replay.
 */
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage.Tests;

public sealed class GraphCoordinatorTxnStoreTests : SidecarTest
{
    private static readonly GraphNodeId[] RemoteLeaders = [new("node-b"), new("node-c")];

    private static readonly (GraphWalPayloadKind Kind, byte[] Payload)[] LocalFrames =
        [(GraphWalPayloadKind.BeginTxn, [1]), (GraphWalPayloadKind.UpsertEdge, [4, 5])];

    private string SidecarPath => GraphCoordinatorTxnStore.ResolvePath(Database);

    [Fact]
    public void OpenWritesHeaderThenReplaysDecisions()
    {
        // An existing empty file is treated as new: opening it writes the 16-byte header, which is
        // the eight ASCII magic bytes followed by eight bytes that start with 1.
        Assert.Equal(Database + ".mishcdec", SidecarPath);
        File.WriteAllBytes(SidecarPath, []);
        var store = Open();
        Assert.Equal([.. "MISHCDEC"u8, 1, 0, 0, 0, 0, 0, 0, 0], File.ReadAllBytes(SidecarPath));
        Assert.False(store.TryPersistCommitDecided(9, RemoteLeaders, LocalFrames).IsError(out _));

        var decision = Assert.Single(Open().CaptureActiveDecisions());

        Assert.Equal((9UL, GraphCoordinatorTxnEntryKind.CommitDecided), (decision.CoordinatorTxnId, decision.Phase));
        Assert.Equal(RemoteLeaders, decision.RemoteLeaders);
        // Payloads are compared as hex strings because tuples that hold byte arrays would compare
        // the arrays by reference.
        Assert.Equal(
            LocalFrames.Select(frame => (frame.Kind, Convert.ToHexString(frame.Payload))),
            decision.LocalFrames.Select(frame => (frame.Kind, Convert.ToHexString(frame.Payload))));
    }

    [Fact]
    public void CommitDecidedAppendsOnceForTheSameTxn()
    {
        var store = Open();
        Assert.False(store.TryPersistCommitDecided(9, RemoteLeaders, LocalFrames).IsError(out _));
        var length = new FileInfo(SidecarPath).Length;

        // A second commit-decided for txn 9, with other leaders and no frames, still reports
        // success. The file length stays the same and the first leaders remain.
        Assert.False(store.TryPersistCommitDecided(9, [new("node-z")], []).IsError(out _));

        Assert.Equal(length, new FileInfo(SidecarPath).Length);
        Assert.Equal(RemoteLeaders, Assert.Single(store.CaptureActiveDecisions()).RemoteLeaders);
    }

    [Fact]
    public void RemotesDoneMovesThePhaseAndKeepsItAcrossReopen()
    {
        var store = Open();
        Assert.False(store.TryPersistCommitDecided(9, RemoteLeaders, LocalFrames).IsError(out _));

        Assert.False(store.TryPersistRemotesDone(9).IsError(out _));

        Assert.Equal(GraphCoordinatorTxnEntryKind.RemotesDone, Assert.Single(store.CaptureActiveDecisions()).Phase);
        var reopened = Assert.Single(Open().CaptureActiveDecisions());
        Assert.Equal((9UL, GraphCoordinatorTxnEntryKind.RemotesDone), (reopened.CoordinatorTxnId, reopened.Phase));
        Assert.Equal(RemoteLeaders, reopened.RemoteLeaders);
    }

    [Fact]
    public void RemotesDoneForATxnWithNoDecisionIsRefusedAndNotWritten()
    {
        var store = Open();

        Assert.True(store.TryPersistRemotesDone(9).IsError(out var error));

        Assert.Equal("No active coordinator decision for txn 9.", error.Message);
        // 16 bytes is the header alone, so the refused call appended no frame.
        Assert.Equal(16, new FileInfo(SidecarPath).Length);
    }

    [Fact]
    public void ForgetDropsTheDecisionAlsoAfterReopen()
    {
        var store = Open();
        Assert.False(store.TryPersistCommitDecided(9, RemoteLeaders, LocalFrames).IsError(out _));
        Assert.False(store.TryPersistCommitDecided(10, RemoteLeaders, LocalFrames).IsError(out _));

        // Forgetting txn 9 must leave txn 10 both in the open store's memory and after a reopen
        // from disk.
        Assert.False(store.TryForget(9).IsError(out _));

        Assert.Equal(10UL, Assert.Single(store.CaptureActiveDecisions()).CoordinatorTxnId);
        Assert.Equal(10UL, Assert.Single(Open().CaptureActiveDecisions()).CoordinatorTxnId);
    }

    /// <summary>
    /// "unknown revision" flips byte 8 with 0xFF, which turns revision 1 into 0xFE, the 254 in the
    /// message.
    /// </summary>
    [Theory]
    [InlineData("bad magic", "Invalid coordinator-decision magic (expected MISHCDEC).")]
    [InlineData("unknown revision", "Unsupported coordinator-decision format_revision 254.")]
    [InlineData("bad frame marker", "Invalid coordinator-decision frame marker.")]
    [InlineData("CRC mismatch", "Coordinator-decision frame CRC mismatch.")]
    [InlineData("truncated frame", "Coordinator-decision frame payload truncated.")]
    [InlineData("index gap", "Coordinator-decision index gap: expected 1, got 2.")]
    public void DamagedSidecarIsRefusedOnOpen(string damage, string message)
    {
        var store = Open();
        Assert.False(store.TryPersistCommitDecided(9, RemoteLeaders, LocalFrames).IsError(out _));
        // The file length after one decision, minus the 16-byte header, is the first frame's size.
        // "index gap" uses it to cut that frame out, so the second frame's index 2 sits where 1 is
        // expected.
        var firstFrameLength = (int)new FileInfo(SidecarPath).Length - 16;
        Assert.False(store.TryPersistCommitDecided(10, RemoteLeaders, LocalFrames).IsError(out _));
        File.WriteAllBytes(SidecarPath, Damage(File.ReadAllBytes(SidecarPath), damage, firstFrameLength));

        // The store is opened directly here because the Open helper asserts success.
        Assert.False(GraphCoordinatorTxnStore.TryOpen(Files, SidecarPath).IsSuccess(out _, out var error));

        Assert.Equal(message, error.Message);
    }

    private GraphCoordinatorTxnStore Open()
    {
        // The error message, when there is one, becomes the assertion's failure text.
        Assert.True(GraphCoordinatorTxnStore.TryOpen(Files, SidecarPath).IsSuccess(out var store, out var error), error?.Message);
        return store;
    }
}
