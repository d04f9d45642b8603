/*
 * Unknown is pinned to zero; Stable, Growing and LeakShape follow as 1 to 3.
 */
namespace Dallazo.Core.Models;

public enum MemoryGrowthClassification
{
    Unknown = 0,
    Stable,
    Growing,
    LeakShape,
}
