/*
 * Runs the example program's entry point in-process, first with no arguments and then with a fresh
 * database path, capturing both console streams into one writer and checking the exit codes and
 * the printed text.
 */
using System.Reflection;

namespace PelraNor.Storage.Tests;

public sealed class ExampleTests : SidecarTest
{
    [Fact]
    public void ExampleRunsATwoPhaseCommitThroughBothStoresAndNeedsAPath()
    {
        var entryPoint = Assembly.Load("PelraNor.Storage.Example").EntryPoint!;
        var output = new StringWriter();
        // Saved so the finally block can restore the real console writers even when an assert
        // fails, which keeps later tests' output intact.
        var (standardOut, standardError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            Assert.Equal(2, entryPoint.Invoke(null, [Array.Empty<string>()]));
            Assert.Equal(0, entryPoint.Invoke(null, [new[] { Database }]));
        }
        finally
        {
            Console.SetOut(standardOut);
            Console.SetError(standardError);
        }

        var text = output.ToString();
        Assert.StartsWith("usage: ", text);
        Assert.Contains("branch node-a/42: partition 7, frames [BeginTxn, UpsertVertex, CommitTxn]", text);
        Assert.Contains("decision txn 42: phase RemotesDone, remote leaders [node-b, node-c], 3 local frames", text);
        Assert.EndsWith($"{GraphPreparedTxnStore.ResolvePath(Database)}: 16 bytes, 0 branches{Environment.NewLine}", text);
    }
}
