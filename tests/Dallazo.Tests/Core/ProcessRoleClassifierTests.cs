/*
 * Checks how ProcessRoleClassifier picks roles: a shell that has children is a helper, the command
 * it started is the app, a terminal host is a helper with or without children, and a shell with no
 * children is the app itself.
 */
using Dallazo.Core.Performance;

namespace Dallazo.Tests.Core;

public sealed class ProcessRoleClassifierTests
{
    [Fact]
    public void WrapperShellAndTerminalHostAreHelpersTheAppCounts()
    {
        // bash (10) started node (11); conhost (12) sits alone beside them.
        var parents = ProcessRoleClassifier.PidsWithChildren(new Dictionary<int, int> { [10] = 1, [11] = 10, [12] = 10 });

        Assert.Equal(new[] { 10 }, parents.Order());
        Assert.Equal(ProcessRole.Helper, ProcessRoleClassifier.Classify("/bin/bash -c npm run dev", parents.Contains(10)));
        Assert.Equal(ProcessRole.CoreApp, ProcessRoleClassifier.Classify("node", parents.Contains(11)));
        Assert.Equal(ProcessRole.Helper, ProcessRoleClassifier.Classify("conhost", parents.Contains(12)));
    }

    [Fact]
    public void ShellWithoutChildrenIsTheAppItself()
    {
        Assert.Equal(ProcessRole.CoreApp, ProcessRoleClassifier.Classify("bash", hasChildren: false));
    }
}
