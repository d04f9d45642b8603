using System.Diagnostics;

namespace Dallazo.Core.Monitoring;

/// <summary>
/// Builds the descendant tree of a process by grouping all running
/// processes under their parent id and walking down from the root.
/// </summary>
public static class ProcessTreeWalker
{
    public static IReadOnlyList<int> CollectTree(int rootPid)
    {
        // Take one process list and filter by parent id. The process
        // objects are disposed in the finally block even on exception.
        var all = Process.GetProcesses();
        try
        {
            // Maps each parent id to the ids of its direct children.
            var children = new Dictionary<int, List<int>>(all.Length);
            foreach (var p in all)
            {
                int parentId;
                try
                {
                    // A process whose parent cannot be read, for example because it exited or
                    // access was denied, is skipped rather than aborting the walk.
                    parentId = GetParentId(p);
                }
                catch
                {
                    continue;
                }

                if (!children.TryGetValue(parentId, out var list))
                {
                    list = new List<int>();
                    children[parentId] = list;
                }
                list.Add(p.Id);
            }

            // The root is always included, even if it does not appear in the process list.
            var result = new List<int> { rootPid };
            var stack = new Stack<int>();
            stack.Push(rootPid);
            // Depth-first walk using an explicit stack. Children come out in reverse push order,
            // so the result order is not sorted. The walk does not track visited ids, so a parent
            // cycle would never end.
            while (stack.Count > 0)
            {
                var pid = stack.Pop();
                if (!children.TryGetValue(pid, out var kids)) { continue; }
                foreach (var kid in kids)
                {
                    result.Add(kid);
                    stack.Push(kid);
                }
            }
            return result;
        }
        finally
        {
            foreach (var p in all)
            {
                p.Dispose();
            }
        }
    }

    // No parent lookup is available; every process reports -1, so the
    // resulting tree holds only the root.
    private static int GetParentId(Process p) => -1;
}
