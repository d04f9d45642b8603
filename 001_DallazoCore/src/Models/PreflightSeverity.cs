/*
 * Warning is zero, so default(PreflightSeverity) is Warning, not Error.
 */
namespace Dallazo.Core.Models;

public enum PreflightSeverity
{
    Warning,
    Error,
}
