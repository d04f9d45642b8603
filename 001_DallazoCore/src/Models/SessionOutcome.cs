/*
 * Every member has an explicit value from 0 to 7, so reordering the declarations keeps each
 * number.
 */
namespace Dallazo.Core.Models;

public enum SessionOutcome
{
    Running = 0,

    CleanShort = 1,

    CleanLong = 2,

    ManualStop = 3,

    CrashedEarly = 4,

    CrashedDuringLaunch = 5,

    CrashedLate = 6,

    Orphaned = 7,
}
