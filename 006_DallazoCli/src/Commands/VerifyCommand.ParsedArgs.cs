namespace Dallazo.Cli.Commands;

internal static partial class VerifyCommand
{
    private sealed partial class ParsedArgs
    {
        /// <summary>True when at least one --check or --max-* limit was given.</summary>
        public bool HasAnyCheck =>
            CheckExitCode || CheckNoAnomalies || CheckRegression
            || MaxMemoryBytes is not null || MaxCpuPercent is not null || MaxDurationMs is not null;
    }
}
