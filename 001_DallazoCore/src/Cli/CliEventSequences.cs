namespace Dallazo.Core.Cli;

/// <summary>
/// Event for "history session": the summary of one recorded session. It is a record with explicit properties, so it can
/// be built by hand.
/// </summary>
public sealed record CliHistorySessionEvent : CliEvent
{
    /// <summary>
    /// No parameterless constructor exists, so every instance is built here; the init setters still
    /// let a "with" expression change single fields on a copy.
    /// </summary>
    public CliHistorySessionEvent(string SessionId, string ProjectId, DateTimeOffset StartedAt, DateTimeOffset? ExitedAt, int? ExitCode, string Outcome,
        bool ManuallyStopped, bool WasOrphaned, long? DurationMs, string? GitBranch, CliSessionAggregates? Aggregates)
    {
        this.SessionId = SessionId;
        this.ProjectId = ProjectId;
        this.StartedAt = StartedAt;
        this.ExitedAt = ExitedAt;
        this.ExitCode = ExitCode;
        this.Outcome = Outcome;
        this.ManuallyStopped = ManuallyStopped;
        this.WasOrphaned = WasOrphaned;
        this.DurationMs = DurationMs;
        this.GitBranch = GitBranch;
        this.Aggregates = Aggregates;
    }

    public string SessionId { get; init; }
    public string ProjectId { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? ExitedAt { get; init; }
    public int? ExitCode { get; init; }
    public string Outcome { get; init; }
    public bool ManuallyStopped { get; init; }
    public bool WasOrphaned { get; init; }
    public long? DurationMs { get; init; }
    public string? GitBranch { get; init; }
    public CliSessionAggregates? Aggregates { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order, so positional patterns line up with
    /// constructor arguments; reordering one side silently swaps same-typed values such as
    /// SessionId and ProjectId.
    /// </summary>
    public void Deconstruct(out string SessionId, out string ProjectId, out DateTimeOffset StartedAt, out DateTimeOffset? ExitedAt, out int? ExitCode,
        out string Outcome, out bool ManuallyStopped, out bool WasOrphaned, out long? DurationMs, out string? GitBranch, out CliSessionAggregates? Aggregates)
    {
        SessionId = this.SessionId;
        ProjectId = this.ProjectId;
        StartedAt = this.StartedAt;
        ExitedAt = this.ExitedAt;
        ExitCode = this.ExitCode;
        Outcome = this.Outcome;
        ManuallyStopped = this.ManuallyStopped;
        WasOrphaned = this.WasOrphaned;
        DurationMs = this.DurationMs;
        GitBranch = this.GitBranch;
        Aggregates = this.Aggregates;
    }
}

/// <summary>
/// Event for "diff": one named metric's value at two instants (A/B), the absolute `Delta`, the signed `DeltaPercent`,
/// and the `Direction`. It is a record with explicit properties, so it can be built by hand.
/// </summary>
public sealed record CliDiffMetricEvent : CliEvent
{
    public CliDiffMetricEvent(string Metric, string Unit, double? A, double? B, double? Delta, double? DeltaPercent, string Direction)
    {
        this.Metric = Metric;
        this.Unit = Unit;
        this.A = A;
        this.B = B;
        this.Delta = Delta;
        this.DeltaPercent = DeltaPercent;
        this.Direction = Direction;
    }

    public string Metric { get; init; }
    public string Unit { get; init; }
    public double? A { get; init; }
    public double? B { get; init; }
    public double? Delta { get; init; }
    public double? DeltaPercent { get; init; }
    public string Direction { get; init; }

    /// <summary>
    /// Same order as the constructor; A and B are both double?, so swapping them on one side
    /// exchanges the two instants without a compile error.
    /// </summary>
    public void Deconstruct(out string Metric, out string Unit, out double? A, out double? B, out double? Delta, out double? DeltaPercent, out string Direction)
    {
        Metric = this.Metric;
        Unit = this.Unit;
        A = this.A;
        B = this.B;
        Delta = this.Delta;
        DeltaPercent = this.DeltaPercent;
        Direction = this.Direction;
    }
}

/// <summary>
/// Event for "verify": the recorded `Checks` and `Verdict` for one project and session, with the project's display name
/// when known. It is a record with explicit properties, so it can be built by hand.
/// </summary>
public sealed record CliVerifyEvent : CliEvent
{
    public CliVerifyEvent(string ProjectId, string? ProjectName, string SessionId, string Verdict, CliVerifyCheckResult[] Checks)
    {
        this.ProjectId = ProjectId;
        this.ProjectName = ProjectName;
        this.SessionId = SessionId;
        this.Verdict = Verdict;
        this.Checks = Checks;
    }

    public string ProjectId { get; init; }
    public string? ProjectName { get; init; }
    public string SessionId { get; init; }
    public string Verdict { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two events with identical checks in
    /// separate arrays are not equal. The array is stored as passed, so later changes the caller
    /// makes to it show through this event.
    /// </summary>
    public CliVerifyCheckResult[] Checks { get; init; }

    public void Deconstruct(out string ProjectId, out string? ProjectName, out string SessionId, out string Verdict, out CliVerifyCheckResult[] Checks)
    {
        ProjectId = this.ProjectId;
        ProjectName = this.ProjectName;
        SessionId = this.SessionId;
        Verdict = this.Verdict;
        Checks = this.Checks;
    }
}

/// <summary>
/// Event for "shell start": the `SessionId`, the project the session was opened in, its display name, and the shell
/// executable used. It is a record with explicit properties, so it can be built by hand.
/// </summary>
public sealed record CliShellStartedEvent : CliEvent
{
    public CliShellStartedEvent(string SessionId, string ProjectId, string ProjectName, string ShellExecutable)
    {
        this.SessionId = SessionId;
        this.ProjectId = ProjectId;
        this.ProjectName = ProjectName;
        this.ShellExecutable = ShellExecutable;
    }

    public string SessionId { get; init; }
    public string ProjectId { get; init; }
    public string ProjectName { get; init; }
    public string ShellExecutable { get; init; }

    /// <summary>
    /// All four values are strings, so an order mismatch with the constructor still compiles.
    /// </summary>
    public void Deconstruct(out string SessionId, out string ProjectId, out string ProjectName, out string ShellExecutable)
    {
        SessionId = this.SessionId;
        ProjectId = this.ProjectId;
        ProjectName = this.ProjectName;
        ShellExecutable = this.ShellExecutable;
    }
}

/// <summary>
/// Event for "shell start": one chunk of the shell's output as raw bytes. It is a record with explicit properties, so it
/// can be built by hand.
/// </summary>
public sealed record CliShellOutputEvent : CliEvent
{
    public CliShellOutputEvent(byte[] Data)
    {
        this.Data = Data;
    }

    /// <summary>
    /// Held by reference, not copied, so equality and hash code depend on the array instance rather
    /// than its bytes; the synthesized ToString shows the array's type name, not its contents.
    /// </summary>
    public byte[] Data { get; init; }

    public void Deconstruct(out byte[] Data)
    {
        Data = this.Data;
    }
}

/// <summary>
/// Completion marker emitted after a command's output. Carries no content.
/// </summary>
public sealed record CliDoneEvent : CliEvent;
