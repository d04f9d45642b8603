/*
 * Sign-in result kinds; Success is zero, so a default value reads as Success.
 */
namespace Dallazo.Core.Models;

public enum SignInOutcomeKind
{
    Success,
    Cancelled,
    Failed,
}
