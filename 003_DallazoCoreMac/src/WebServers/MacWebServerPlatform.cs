/*
 * Supplies macOS-specific data to the shared Apache/PHP integration logic: candidate libphp.so
 * paths, candidate Apache module directories, and install hints. ResolveApacheIntegration hands
 * both static path lists, plus the event MPM module name, to
 * ApacheModuleResolver.ResolveSharedLibrary, which does the actual resolution. The class keeps no
 * instance state.
 */
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.WebServers;

namespace Dallazo.Core.Mac.WebServers;

/// <summary>
/// macOS parts of <see cref="IWebServerPlatform"/>: default Homebrew-like paths for the Apache PHP module
/// and install hints.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacWebServerPlatform : IWebServerPlatform
{
    /// <summary>Homebrew Apache + common PHP opt roots and MAMP / manual <c>libphp.so</c> locations.</summary>
    private static readonly string[] ModPhpPaths =
    [
        "/opt/homebrew/opt/php/lib/httpd/modules/libphp.so",
        "/opt/homebrew/lib/httpd/modules/libphp.so",
        "/usr/local/opt/php/lib/httpd/modules/libphp.so",
        "/usr/local/lib/httpd/modules/libphp.so",
        "/opt/homebrew/opt/php@8.3/lib/httpd/modules/libphp.so",
        "/opt/homebrew/opt/php@8.2/lib/httpd/modules/libphp.so",
        "/opt/homebrew/opt/php@8.1/lib/httpd/modules/libphp.so",
        "/usr/local/opt/php@8.3/lib/httpd/modules/libphp.so",
        "/usr/local/opt/php@8.2/lib/httpd/modules/libphp.so",
        "/usr/local/opt/php@8.1/lib/httpd/modules/libphp.so",
        "/Applications/MAMP/Library/modules/libphp.so",
        "/usr/libexec/apache2/libphp.so",
    ];

    /// <summary>
    /// Candidate Apache module directories under the /opt/homebrew and /usr/local Homebrew
    /// prefixes, plus the MAMP and system Apache locations.
    /// </summary>
    private static readonly string[] ModulesDirs =
    [
        "/opt/homebrew/opt/httpd/lib/httpd/modules",
        "/opt/homebrew/lib/httpd/modules",
        "/usr/local/opt/httpd/lib/httpd/modules",
        "/usr/local/lib/httpd/modules",
        "/Applications/MAMP/Library/modules",
        "/usr/libexec/apache2",
    ];

    public ApacheIntegrationResult ResolveApacheIntegration(ApacheInstall apache, PhpInstall php)
    {
        // The lookup logic lives in ApacheModuleResolver, so behaviour changes belong there and
        // this class only changes the data passed in.
        return ApacheModuleResolver.ResolveSharedLibrary(
            apache,
            php,
            eventMpmModuleName: "mpm_event_module",
            modPhpPaths: ModPhpPaths,
            modulesDirs: ModulesDirs);
    }

    /// <summary>
    /// Shown when no Apache install is found.
    /// </summary>
    public string ApacheInstallHint =>
        "Apache (httpd) was not detected. Install via `brew install httpd`.";

    /// <summary>
    /// The path shape in this hint matches the formula-prefix entries in ModPhpPaths.
    /// </summary>
    public string PhpInstallHint =>
        "PHP was not detected. Apache standalone needs mod_php; `brew install php` ships it under `<formula-prefix>/lib/httpd/modules/libphp.so`.";
}
