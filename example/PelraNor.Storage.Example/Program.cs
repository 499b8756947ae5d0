/*
 * Opens two sidecar stores whose paths are derived from the one database path argument: a
 * coordinator store of commit decisions and a participant store of prepared branches. It then runs
 * a fixed two-phase-commit sequence for transaction 42 against them, in array order. After opening
 * and after each successful step, Print reports each store's active entries and file size. The
 * first failing open or step ends the run with exit code 1; a bad argument gives 2.
 */
using LorrovexWire.IO;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

// Exactly one non-blank argument is accepted.
if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
{
    Console.Error.WriteLine("usage: PelraNor.Storage.Example <database-file-path>");
    return 2;
}

var files = new FileSystemAccessPort();
var database = args[0];
var coordinatorNode = new GraphNodeId("node-a");
const ulong txnId = 42;

// Both stores must open before any step runs, so a failure here leaves both files untouched by the
// steps.
if (!GraphCoordinatorTxnStore.TryOpen(files, GraphCoordinatorTxnStore.ResolvePath(database))
        .IsSuccess(out var coordinator, out var coordinatorError))
{
    return Fail("open coordinator sidecar", coordinatorError);
}

if (!GraphPreparedTxnStore.TryOpen(files, GraphPreparedTxnStore.ResolvePath(database))
        .IsSuccess(out var participant, out var participantError))
{
    return Fail("open prepared sidecar", participantError);
}

// This first print shows whatever decisions and branches the stores hold straight after opening.
Print("opened (recovered from disk)");

// The coordinator gets these frames as its local frames, and the participant's prepare request
// gets a spread copy of them.
var frames = new List<(GraphWalPayloadKind Kind, byte[] Payload)>
{
    (GraphWalPayloadKind.BeginTxn, [1]),
    (GraphWalPayloadKind.UpsertVertex, "vertex:alice"u8.ToArray()),
    (GraphWalPayloadKind.CommitTxn, [1]),
};

// The coordinator forgets only after remotes done, and the participant compacts last, after its
// forget.
var steps = new (string Name, Func<Result> Run)[]
{
    ("coordinator: commit decided", () => coordinator.TryPersistCommitDecided(
        txnId, [new GraphNodeId("node-b"), new GraphNodeId("node-c")], frames)),
    ("participant: prepare", () => participant.TryPersistPrepare(
        new GraphTxnPrepareRequest(new GraphPartitionId(7), coordinatorNode, txnId, [.. frames]))),
    ("participant: forget after global commit", () => participant.TryForget(coordinatorNode, txnId)),
    ("coordinator: remotes done", () => coordinator.TryPersistRemotesDone(txnId)),
    ("coordinator: forget", () => coordinator.TryForget(txnId)),
    ("participant: compact", participant.TryCompact),
};

foreach (var (name, run) in steps)
{
    // Later steps never run once one fails, and Print is skipped for the failed step.
    if (run().IsError(out var error))
    {
        return Fail(name, error);
    }

    Print(name);
}

return 0;

void Print(string step)
{
    Console.WriteLine($"== {step}");
    // Each snapshot is taken once, so the listed entries and the printed counts come from the same
    // capture.
    var decisions = coordinator.CaptureActiveDecisions();
    var branches = participant.CaptureActiveBranches();
    foreach (var decision in decisions)
    {
        Console.WriteLine($"   decision txn {decision.CoordinatorTxnId}: phase {decision.Phase}, " +
            $"remote leaders [{string.Join(", ", decision.RemoteLeaders.Select(leader => leader.Value))}], " +
            $"{decision.LocalFrames.Length} local frames");
    }

    foreach (var branch in branches)
    {
        Console.WriteLine($"   branch {branch.CoordinatorNodeId.Value}/{branch.CoordinatorTxnId}: " +
            $"partition {branch.PartitionId.Value}, frames [{string.Join(", ", branch.Frames.Select(frame => frame.Kind))}]");
    }

    Console.WriteLine($"   {coordinator.Path}: {files.GetFileLengthBytes(coordinator.Path)} bytes, " +
        $"{decisions.Length} decisions");
    Console.WriteLine($"   {participant.Path}: {files.GetFileLengthBytes(participant.Path)} bytes, " +
        $"{branches.Length} branches");
}

static int Fail(string step, IError error)
{
    Console.Error.WriteLine($"{step} failed: {error.Message}");
    return 1;
}
