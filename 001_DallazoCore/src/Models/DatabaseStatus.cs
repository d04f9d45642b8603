/*
 * Reports whether a database is running, which engine it is, and its process id when known.
 */
namespace Dallazo.Core.Models;

public sealed record DatabaseStatus(bool IsRunning, DatabaseEngine Engine, int? Pid)
{
    public static DatabaseStatus NotDetected { get; } =
        new DatabaseStatus(false, DatabaseEngine.Unknown, null);
}
