/*
 * Window tiers are numbered 0 to 2, from Primary to Maximum.
 */
namespace Dallazo.Core.Models;

public enum PriorWindowTier
{
    Primary,
    Extended,
    Maximum,
}
