using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Dallazo.Core.Abstractions;
using Microsoft.Win32;

namespace Dallazo.Core.Windows.Auth;

/// <summary>
/// Stable machine-bound id: SHA-256 of the installation's MachineGuid (HKLM\SOFTWARE\Microsoft\
/// Cryptography), architecture, CPU count, user name and profile folder.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    private string? _cached;

    /// <summary>
    /// No lock: concurrent first calls may each compute, but they produce the same value.
    /// </summary>
    public string GetFingerprint() => _cached ??= Compute();

    private static string Compute()
    {
        var parts = new List<string>(5);
        string? machineGuid = null;
        try { machineGuid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string; }
        catch { /* left out below */ }
        // Without a MachineGuid the part is dropped, so the fingerprint rests on the other fields.
        if (!string.IsNullOrEmpty(machineGuid)) parts.Add($"mguid:{machineGuid}");
        parts.Add($"arch:{RuntimeInformation.OSArchitecture}");
        parts.Add($"cpu:{Environment.ProcessorCount}");
        parts.Add($"user:{Environment.UserName}");
        parts.Add($"home:{Environment.GetEnvironmentVariable("USERPROFILE") ?? "?"}");

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', parts)));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
