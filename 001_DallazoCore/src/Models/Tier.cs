/*
 * Free is zero, so default(Tier) is Free.
 */
namespace Dallazo.Core.Models;

public enum Tier
{
    Free,
    Pro,
}
