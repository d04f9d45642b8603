/*
 * Unknown is pinned to zero; the other classifications follow from one.
 */
namespace Dallazo.Core.Models;

public enum WarmUpClassification
{
    Unknown = 0,
    Typical,
    SlowerThanUsual,
    MuchSlowerThanUsual,
}
