using Dallazo.Core.Models;

namespace Dallazo.Core.WebServers;

/// <summary>
/// Finds Apache's PHP module and modules directory on Unix for the platform's
/// <see cref="Abstractions.IWebServerPlatform"/>, which supplies its own well-known paths.
/// </summary>
public static class ApacheModuleResolver
{
    /// <summary>
    /// Each path is first derived from the executable's install prefix (symlinks followed):
    /// <c>&lt;prefix&gt;/bin/php</c> gives <c>&lt;prefix&gt;/lib/httpd/modules/libphp.so</c> and
    /// <c>&lt;prefix&gt;/bin/httpd</c> gives <c>&lt;prefix&gt;/lib/httpd/modules</c>. Otherwise the
    /// first existing entry of the given list wins, so list order sets priority.
    /// </summary>
    public static ApacheIntegrationResult ResolveSharedLibrary(
        ApacheInstall apache,
        PhpInstall php,
        string eventMpmModuleName,
        IReadOnlyList<string> modPhpPaths,
        IReadOnlyList<string> modulesDirs)
    {
        string? modPhp = FromPrefix(php.Executable, "libphp.so", File.Exists)
            ?? modPhpPaths.FirstOrDefault(File.Exists);
        string? modulesDir = FromPrefix(apache.Executable, null, Directory.Exists)
            ?? modulesDirs.FirstOrDefault(Directory.Exists);
        return new ApacheIntegrationResult(modPhp, modulesDir, eventMpmModuleName);
    }

    private static string? FromPrefix(string executable, string? fileName, Func<string, bool> exists)
    {
        string resolved = executable;
        try
        {
            resolved = File.ResolveLinkTarget(executable, returnFinalTarget: true)?.FullName ?? executable;
        }
        catch
        {
            // Unreadable or missing link: keep the path as given.
        }

        // <prefix>/bin/<exe>: two levels up is the install prefix.
        string? prefix = Path.GetDirectoryName(Path.GetDirectoryName(resolved));
        if (string.IsNullOrEmpty(prefix)) return null;
        string candidate = Path.Combine(prefix, "lib", "httpd", "modules");
        if (fileName is not null) candidate = Path.Combine(candidate, fileName);
        return exists(candidate) ? candidate : null;
    }
}
