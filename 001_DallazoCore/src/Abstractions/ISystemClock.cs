/*
 * Supplies the current UTC time behind an interface, so the clock can be substituted.
 */
namespace Dallazo.Core.Abstractions;

public interface ISystemClock
{
    DateTimeOffset UtcNow { get; }
}
