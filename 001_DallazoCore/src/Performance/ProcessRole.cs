namespace Dallazo.Core.Performance;

/// <summary>
/// What a process in a session's tree is. Only CoreApp processes count toward the session's totals.
/// </summary>
public enum ProcessRole
{
    CoreApp,
    Helper,
}
