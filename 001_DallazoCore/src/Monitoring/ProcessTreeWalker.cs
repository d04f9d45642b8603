using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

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

    // Linux reads field 4 of /proc/<pid>/stat (after the ")" that closes the name, which may
    // itself hold spaces); macOS asks libproc and Windows asks ntdll. Any failure throws, and the
    // caller skips that process.
    private static int GetParentId(Process p)
    {
        if (OperatingSystem.IsLinux())
        {
            var stat = File.ReadAllText($"/proc/{p.Id}/stat");
            return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1], CultureInfo.InvariantCulture);
        }
        if (OperatingSystem.IsMacOS())
        {
            // struct proc_bsdinfo is 136 bytes; pbi_ppid is its fifth uint32, at offset 16.
            var info = new byte[136];
            if (proc_pidinfo(p.Id, 3 /* PROC_PIDTBSDINFO */, 0, info, info.Length) < info.Length)
                throw new InvalidOperationException("proc_pidinfo failed");
            return BitConverter.ToInt32(info, 16);
        }
        var basic = new nint[6]; // PROCESS_BASIC_INFORMATION; the parent id is its last field.
        if (NtQueryInformationProcess(p.Handle, 0, basic, nint.Size * basic.Length, out _) != 0)
            throw new InvalidOperationException("NtQueryInformationProcess failed");
        return (int)basic[5];
    }

    [DllImport("libproc")]
    private static extern int proc_pidinfo(int pid, int flavor, ulong arg, byte[] buffer, int bufferSize);

    [DllImport("ntdll")]
    private static extern int NtQueryInformationProcess(nint process, int infoClass, nint[] info, int length, out int returnLength);
}
