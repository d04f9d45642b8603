/*
 * Exposes an IsPro flag and a nullable Changed event for subscribers.
 */
namespace Dallazo.Core.Abstractions;

public interface ILicenseService
{
    bool IsPro { get; }

    event EventHandler? Changed;
}
