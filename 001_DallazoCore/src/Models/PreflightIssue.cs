namespace Dallazo.Core.Models;

public sealed record PreflightIssue(PreflightSeverity Severity, string Message);
