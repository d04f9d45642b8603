using System;
using System.Runtime.InteropServices;

namespace Dallazo.Core.Auth
{
    /// <summary>
    /// Builds the cloud-facing device label from the client fingerprint hash. Format:
    /// "Windows 11 · x64 · 12 cores · #A4DB21", truncated to 64 chars. The '#XXXXXX'
    /// suffix is always the last six characters of the fingerprint hash, upper-cased.
    /// </summary>
    /// <remarks>
    /// Linux distro detection is not done; the kernel's major.minor version is used so the label
    /// still differs from Windows/macOS devices. CPU model is not included because
    /// RuntimeInformation does not expose it.
    /// </remarks>
    public static class DeviceLabel
    {
        /// <summary>
        /// Build the cloud label from a non-empty fingerprint hash. Returns a fallback ("Dallazo
        /// device") if the fingerprint is empty, so pairing is not blocked here.
        /// </summary>
        /// <param name="fingerprintHash">Hex fingerprint hash of the device.</param>
        /// <returns>The label, e.g. "Windows 11 · x64 · 12 cores · #A4DB21".</returns>
        public static string Build(string fingerprintHash)
        {
            if (string.IsNullOrEmpty(fingerprintHash))
            {
                return "Dallazo device";
            }

            // The "#" plus the last six characters, upper-cased; the fallback label in the catch
            // below reuses this value.
            var suffix = "#" + fingerprintHash[^6..].ToUpperInvariant();

            try
            {
                var os = DescribePlatform();
                // OSArchitecture names such as X64 or Arm64 are lower-cased to give "x64" or
                // "arm64".
                var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
                var cores = Environment.ProcessorCount;
                // The singular form is used only for exactly one core.
                var coreLabel = cores == 1 ? "1 core" : $"{cores} cores";

                var label = $"{os} · {arch} · {coreLabel} · {suffix}";
                // Labels of 64 characters or fewer are returned unchanged. Longer ones are cut to
                // the first 64.
                return label.Length > 64 ? label[..64] : label;
            }
            catch
            {
                // Defensive: a label-builder failure must not block pair/login, so fall back to a
                // generic label that still carries the fingerprint suffix.
                return "Dallazo device · " + suffix;
            }
        }

        private static string DescribePlatform()
        {
            // Platforms are checked in the order Windows, macOS, Linux. Any other platform gets
            // the generic name.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows 11 reports major version 10 with build 22000 or later; earlier
                // version-10 builds map to "Windows 10".
                var v = Environment.OSVersion.Version;
                // The build test must come before the plain Major == 10 test, or every Windows 11
                // machine would be reported as Windows 10. For example, 10.0.22631 gives "Windows
                // 11" and 10.0.19045 gives "Windows 10".
                if (v.Major == 10 && v.Build >= 22000)
                {
                    return "Windows 11";
                }

                if (v.Major == 10)
                {
                    return "Windows 10";
                }

                return $"Windows {v.Major}";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var v = Environment.OSVersion.Version;
                return $"macOS {v.Major}.{v.Minor}";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Major.Minor of the kernel still differentiates from a Windows/macOS device.
                var v = Environment.OSVersion.Version;
                return $"Linux {v.Major}.{v.Minor}";
            }

            // This is the same text as the empty-fingerprint fallback in Build.
            return "Dallazo device";
        }
    }
}
