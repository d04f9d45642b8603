namespace Dallazo.Cli;

/// <summary>
/// Process exit codes shared by the verbs: 0 success, 1 a runtime failure (desktop unreachable,
/// error event), 2 a usage error.
/// </summary>
internal static class CliExit
{
    public const int Ok = 0;
    public const int Error = 1;
    public const int UsageError = 2;
}
