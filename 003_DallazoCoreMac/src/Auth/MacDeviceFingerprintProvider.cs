/*
 * Derives a per-machine, per-user identifier by joining hardware and account facts into one
 * pipe-separated string and hashing it with SHA-256 into 64 lowercase hex characters. The result
 * is computed on the first call and then reused for the life of the instance.
 */
using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Mac.Auth;

/// <summary>Stable machine-bound id: SHA-256 of IOPlatformUUID, architecture, CPU count, user name and home directory.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    private string? _cached;

    public string GetFingerprint() =>
        _cached ?? (_cached = Compute());

    private static string Compute()
    {
        var parts = new List<string>(6);
        // When the platform UUID can't be read, its part is left out rather than written as empty,
        // so the hash then rests only on the remaining four parts.
        var uuid = Dallazo.Core.Mac.Interop.IOKitNative.TryReadPlatformUuid();
        if (!string.IsNullOrEmpty(uuid))
        {
            parts.Add($"iopu:{uuid}");
        }
        parts.Add($"arch:{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        parts.Add($"cpu:{Environment.ProcessorCount}");
        parts.Add($"user:{Environment.UserName}");
        parts.Add($"home:{Environment.GetEnvironmentVariable("HOME") ?? "?"}");

        var raw = string.Join('|', parts);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
