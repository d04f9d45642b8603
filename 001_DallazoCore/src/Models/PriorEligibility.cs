/*
 * Eligible is zero, so an unset value reads as Eligible.
 */
namespace Dallazo.Core.Models;

public enum PriorEligibility
{
    Eligible,
    InsufficientSteadyState,
    TooOld,
    WorkloadShapeMismatch,
    NoUsableData,
}
