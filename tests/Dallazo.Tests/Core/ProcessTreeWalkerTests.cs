/*
 * Starts a real sleep child and checks that ProcessTreeWalker finds it under this test process;
 * the child is killed in finally even if the check fails.
 */
using System.Diagnostics;
using Dallazo.Core.Monitoring;

namespace Dallazo.Tests.Core;

public sealed class ProcessTreeWalkerTests
{
    [Fact]
    public void TreeOfThisProcessHoldsTheChildItStarted()
    {
        using var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            var tree = ProcessTreeWalker.CollectTree(Environment.ProcessId);

            Assert.Contains(child.Id, tree);
        }
        finally
        {
            child.Kill();
        }
    }
}
