/*
 * Immutable result with a success flag and an optional message and required user action, both null
 * unless given.
 */
namespace Dallazo.Core.Models;

public sealed record PathInstallResult(bool Success, string? Message = null, string? RequiresUserAction = null);
