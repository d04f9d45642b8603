/*
 * Checks that ApacheModuleResolver prefers mod_php and the modules folder under the Apache
 * install's own prefix over the well-known paths it is given, when both hold a libphp.so.
 */
using Dallazo.Core.Models;
using Dallazo.Core.WebServers;

namespace Dallazo.Tests.Core;

public sealed class ApacheModuleResolverTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-apache-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ModuleAndModulesDirComeFromTheInstallPrefixBeforeTheWellKnownList()
    {
        // httpd sits at _dir/bin/httpd, so this lib/httpd/modules folder is under the same prefix.
        var modules = Directory.CreateDirectory(Path.Combine(_dir, "lib", "httpd", "modules")).FullName;
        File.WriteAllText(Path.Combine(modules, "libphp.so"), "");
        var wellKnown = Directory.CreateDirectory(Path.Combine(_dir, "other")).FullName;
        // A second libphp.so in the well-known folder, so the test shows which of the two wins.
        File.WriteAllText(Path.Combine(wellKnown, "libphp.so"), "");

        var result = ApacheModuleResolver.ResolveSharedLibrary(
            new ApacheInstall(Path.Combine(_dir, "bin", "httpd"), null, null, ToolSource.Path),
            new PhpInstall(Path.Combine(_dir, "bin", "php"), null, ToolSource.Path),
            eventMpmModuleName: "mpm_event_module",
            modPhpPaths: [Path.Combine(wellKnown, "libphp.so")],
            modulesDirs: [wellKnown]);

        Assert.Equal(Path.Combine(modules, "libphp.so"), result.ModPhpPath);
        Assert.Equal(modules, result.ModulesDirectory);
        Assert.True(result.IsResolved);
    }
}
