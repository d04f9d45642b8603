using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.WebServers;

namespace Dallazo.Core.Linux.WebServers;

/// <summary>
/// Restricted to Linux because every path and hint below assumes Linux package layouts.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxWebServerPlatform : IWebServerPlatform
{
    /// <summary>
    /// Full paths to the PHP module for Apache, one per common layout. Order sets which file is
    /// picked when several layouts exist on one machine.
    /// </summary>
    private static readonly string[] ModPhpPaths =
    [
        "/usr/lib/apache2/modules/libphp.so",         // Debian / Ubuntu
        "/usr/lib64/httpd/modules/libphp.so",         // RHEL / Fedora / CentOS
        "/usr/libexec/apache2/libphp.so",             // Manjaro / Arch
        "/usr/local/opt/php/lib/httpd/modules/libphp.so", // Homebrew on Linux
        "/usr/local/lib/httpd/modules/libphp.so",     // generic build-from-source
    ];

    // `apache2ctl -t -D DUMP_MODULES` returns mods_dir as the compile-time
    // path (e.g. apache2/modules on Debian). On distros where the apache2.conf
    // stub overrides it to ".", the modules actually live elsewhere — this is
    // the fallback list of well-known directories to probe for `<base>.so`.
    private static readonly string[] ModulesDirs =
    [
        "/usr/lib/apache2/modules",    // Debian / Ubuntu
        "/usr/lib64/httpd/modules",    // RHEL / Fedora / CentOS
        "/usr/libexec/apache2",        // Manjaro / Arch
        "/usr/local/lib/httpd/modules", // generic
    ];

    public string ApacheInstallHint =>
        "Apache (httpd/apache2) was not detected. Install it via your distro's package manager.";

    /// <summary>
    /// Shown when PHP is missing; names the distro packages that add the Apache PHP module.
    /// </summary>
    public string PhpInstallHint =>
        "PHP was not detected. Apache standalone needs the libapache2-mod-php (Debian/Ubuntu) " +
        "or php + mod_php (RHEL/Fedora) package.";

    /// <summary>
    /// Both lists are handed to the shared resolver, which does the probing; this class only
    /// supplies the Linux paths and the event MPM module name "mpm_event_module".
    /// </summary>
    public ApacheIntegrationResult ResolveApacheIntegration(ApacheInstall apache, PhpInstall php) =>
        ApacheModuleResolver.ResolveSharedLibrary(
            apache, php,
            eventMpmModuleName: "mpm_event_module",
            modPhpPaths: ModPhpPaths,
            modulesDirs: ModulesDirs);
}
