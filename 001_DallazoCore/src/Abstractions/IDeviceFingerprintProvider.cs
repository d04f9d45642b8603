/*
 * Gives the current device's fingerprint as a string, with no input.
 */
namespace Dallazo.Core.Abstractions;

public interface IDeviceFingerprintProvider
{
    string GetFingerprint();
}
