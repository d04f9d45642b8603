/*
 * Builds a lowercase hex SHA-256 over a pipe-joined list of host and account traits: the machine
 * id when one is readable, OS architecture, processor count, user name and HOME. TryReadMachineId
 * feeds Compute, and GetFingerprint runs Compute once per instance and then returns the stored
 * result.
 */
using Dallazo.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Dallazo.Core.Linux.Auth;

/// <summary>
/// Computes a stable device fingerprint from things that shouldn't change
/// across reboots for the same user account.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    private static readonly string[] MachineIdCandidates =
    [
        "/etc/machine-id",
        "/var/lib/dbus/machine-id"
    ];

    /// <summary>
    /// Null until the first GetFingerprint call, then holds the hash.
    /// </summary>
    private string? _cached;

    public string GetFingerprint()
        => _cached ??= Compute();

    private static string Compute()
    {
        var components = new List<string>(capacity: 6);

        var midRaw = TryReadMachineId();
        // With no readable machine id the "mid:" entry is left out entirely rather than added
        // empty, so the hash covers only the remaining four traits.
        if (!string.IsNullOrEmpty(midRaw))
            components.Add("mid:" + midRaw);

        components.Add($"arch:{RuntimeInformation.OSArchitecture}");
        components.Add($"cpu:{Environment.ProcessorCount}");
        components.Add("user:" + Environment.UserName);
        // The "?" placeholder keeps the entry present when HOME is unset, so the joined string
        // always has this field.
        components.Add("home:" + (Environment.GetEnvironmentVariable("HOME") ?? "?"));

        var joined = string.Join("|", components);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // The 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? TryReadMachineId()
    {
        foreach (var path in MachineIdCandidates)
        {
            try
            {
                if (!File.Exists(path)) continue;
                var raw = File.ReadAllText(path).Trim();
                // An empty or whitespace-only file falls through to the next candidate, as does
                // any read error caught below; null means neither path gave an id.
                if (!string.IsNullOrEmpty(raw)) return raw;
            }
            catch { /* try next */ }
        }
        return null;
    }
}
