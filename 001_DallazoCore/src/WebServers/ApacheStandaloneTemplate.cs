using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.WebServers;

/// <summary>
/// Apache standalone with the PHP-bundled <c>mod_php</c> module. Launches via
/// <c>httpd -f &lt;instance&gt;/httpd.conf -DNO_DETACH</c> so the
/// process stays in the foreground and Dallazo captures its stdout/stderr.
/// </summary>
public sealed class ApacheStandaloneTemplate : IServerTemplate
{
    // mpm_winnt is Windows-only; mpm_prefork is used on Unix because the
    // usual non-thread-safe mod_php cannot run under a threaded MPM.
    private static string MpmModuleForHost =>
        OperatingSystem.IsWindows() ? "mpm_winnt_module" : "mpm_prefork_module";
    // Base modules loaded by the rendered config.
    //
    // On Unix, these resolve as "<modules-dir>/mod_<short-name>.so".
    private static readonly string[] BaseModules =
    {
        "authn_core_module",
        "authn_file_module",
        "authz_core_module",
        "authz_host_module",
        "authz_user_module",
        "access_compat_module",
        "log_config_module",
        "mime_module",
        "dir_module",
        "alias_module",
        "rewrite_module",
        "setenvif_module",
    };

    // Well-known libphp.so locations across Homebrew (Apple Silicon and
    // Intel), MAMP and the system Apache packages.
    private static readonly string[] WellKnownUnixModPhpPaths =
    {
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
        "/usr/lib/apache2/modules/libphp.so",
        "/usr/lib64/httpd/modules/libphp.so",
    };

    // Well-known Apache modules directories for the same families.
    private static readonly string[] WellKnownUnixApacheModulesDirs =
    {
        "/opt/homebrew/opt/httpd/lib/httpd/modules",
        "/opt/homebrew/lib/httpd/modules",
        "/usr/local/opt/httpd/lib/httpd/modules",
        "/usr/local/lib/httpd/modules",
        "/Applications/MAMP/Library/modules",
        "/usr/libexec/apache2",
        "/usr/lib/apache2/modules",
        "/usr/lib64/httpd/modules",
    };

    private readonly IPortAllocator _ports;

    public ApacheStandaloneTemplate(IPortAllocator ports)
    {
        // Every preflight without a pinned port calls this allocator, so it must not be null.
        _ports = ports ?? throw new ArgumentNullException(nameof(ports));
    }

    public WebServerKind Kind => WebServerKind.ApacheStandalone;
    public string DisplayName => "Apache (standalone)";

    public bool IsAvailable(ToolchainSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Apache alone is not enough: the rendered conf loads mod_php from the detected PHP
        // install, so both must be present.
        return snapshot.Apache is not null && snapshot.Php is not null;
    }

    public Task<ServerLaunchPreflight> PreflightAsync(
        Project project,
        ToolchainSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Every error returns Blocked straight away, so at most one Error is ever reported. Only
        // Warnings build up and reach Ready.
        var issues = new List<PreflightIssue>();

        // Host-OS branch governs the entire conf rendering: module file
        // extension + relative-vs-absolute path choice + which PHP loading
        // pattern the conf uses.
        bool isWindows = OperatingSystem.IsWindows();

        ApacheInstall? apache = snapshot.Apache;
        if (apache is null)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                isWindows
                    ? "Apache (httpd.exe) was not detected. Install XAMPP, WAMP, or Laragon."
                    : "Apache (httpd) was not detected. Install via `brew install httpd` (macOS) or your distro's package manager (Linux)."));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        PhpInstall? php = snapshot.Php;
        if (php is null)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "PHP was not detected. Apache standalone needs the same PHP install for mod_php."));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // Checked before ResolveDocumentRoot, which would otherwise call Path.GetFullPath on an
        // empty or whitespace directory.
        if (string.IsNullOrWhiteSpace(project.Directory) || !Directory.Exists(project.Directory))
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                "Project directory does not exist: " + project.Directory));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        string documentRoot = ResolveDocumentRoot(project);
        if (!Directory.Exists(documentRoot))
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                "Document root does not exist: " + documentRoot));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // The conf we render emits PHP's load directives at conf-build time so
        // Apache doesn't have to search at runtime. Windows uses a per-PHP
        // reference + LoadFile pair; Unix uses a single absolute path to libphp.so.
        string phpDir = Path.GetDirectoryName(php.Executable) ?? string.Empty;
        string phpModuleAbsolutePath;
        string? phpTsAbsolutePath = null;
        if (isWindows)
        {
            string? apacheModule = ResolvePhpApacheModule(phpDir);
            if (apacheModule is null)
            {
                issues.Add(new PreflightIssue(PreflightSeverity.Error,
                    "Could not find a php*apache2_4.dll in " + phpDir +
                    ". Apache requires the thread-safe PHP build with the bundled Apache module."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
            }

            string? tsRuntime = ResolvePhpTsRuntime(phpDir);
            if (tsRuntime is null)
            {
                issues.Add(new PreflightIssue(PreflightSeverity.Error,
                    "Could not find a php*ts.dll in " + phpDir +
                    ". Apache standalone requires thread-safe PHP."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
            }

            // The resolvers return bare file names, so they are joined back onto phpDir before
            // being written into the conf.
            phpModuleAbsolutePath = Path.Combine(phpDir, apacheModule);
            phpTsAbsolutePath = Path.Combine(phpDir, tsRuntime);
        }
        else
        {
            string? libPhp = ResolveUnixPhpApacheModule(php.Executable);
            if (libPhp is null)
            {
                issues.Add(new PreflightIssue(PreflightSeverity.Error,
                    "Could not locate libphp.so for the detected PHP install. " +
                    "Apache standalone needs mod_php; on macOS this typically ships with `brew install php` " +
                    "under `<formula-prefix>/lib/httpd/modules/libphp.so`. Checked the formula derived from " +
                    php.Executable + " and well-known Homebrew/MAMP/system paths."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
            }
            phpModuleAbsolutePath = libPhp;
        }

        // Port resolution: user-pinned overrides the allocator; otherwise we
        // start searching at 8000 to match the PHP built-in template's default.
        int port;
        int? preferred = project.WebServer?.PreferredPort;
        // A pinned port is never swapped for another free one: out-of-range or busy both block the
        // launch.
        if (preferred is int pinned)
        {
            if (pinned is < 1 or > 65535)
            {
                issues.Add(new PreflightIssue(PreflightSeverity.Error,
                    $"Configured port {pinned} is outside the valid range 1–65535."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
            }
            // This is only a check at this moment; another process can still take the port before
            // httpd binds it.
            if (!_ports.IsPortFree(pinned))
            {
                issues.Add(new PreflightIssue(PreflightSeverity.Error,
                    $"Port {pinned} is already in use."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
            }
            port = pinned;
        }
        else
        {
            // AllocateFree throws InvalidOperationException when 8000–9023 are all taken. That
            // exception is not caught here, so it escapes PreflightAsync instead of becoming a
            // Blocked result.
            port = _ports.AllocateFree(8000);
        }

        // Only a Warning: a project may not need a database, so the launch still proceeds.
        if (!snapshot.Database.IsRunning)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Warning,
                "No local MySQL/MariaDB process detected. WordPress and Magento need a running database."));
        }

        // Instance dir + per-project temp dir so the launched Apache has its
        // own conf, logs, pid file and PHP temp paths.
        string instanceDir;
        string instanceTmpDir;
        try
        {
            // Keyed by project.Id, so two projects never share a conf, logs, pid file or PHP temp
            // directory.
            instanceDir = WebServerPaths.EnsureInstanceDirectory(project.Id);
            instanceTmpDir = WebServerPaths.EnsureTempDirectory(project.Id);
        }
        catch (Exception ex)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                "Could not create instance directory: " + ex.Message));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // Resolve the Apache `modules/` directory once. The render uses it to
        // emit absolute `LoadModule <name> <path>` directives on Unix. On
        // Windows the modules are referenced relative to ServerRoot, so the
        // resolver is skipped.
        string? modulesDirAbsolute = isWindows ? null : ResolveUnixModulesDirectory(apache);
        // On Unix every LoadModule line needs an absolute path, so a missing modules directory is
        // fatal.
        if (!isWindows && modulesDirAbsolute is null)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                "Could not locate the Apache modules directory. Looked for " +
                "`<httpd-prefix>/lib/httpd/modules`, `/usr/libexec/apache2`, and " +
                "the MAMP equivalents. Reinstall Apache or set HOMEBREW_PREFIX if " +
                "you're using a non-default Homebrew layout."));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        string confPath = Path.Combine(instanceDir, "httpd.conf");
        string confContents = BuildHttpdConfig(
            apache,
            phpDir,
            phpModuleAbsolutePath,
            phpTsAbsolutePath,
            modulesDirAbsolute,
            isWindows,
            port,
            documentRoot,
            instanceDir,
            instanceTmpDir);
        try
        {
            // Overwritten on every preflight, so hand edits to this file never survive the next
            // launch.
            File.WriteAllText(confPath, confContents, System.Text.Encoding.UTF8);
        }
        catch (Exception ex)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                "Could not write httpd.conf: " + ex.Message));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // Uses the same loopback address as the Listen directive, so the URL hits the only
        // interface httpd binds.
        var url = new Uri($"http://127.0.0.1:{port}/");
        var args = new[]
        {
            "-f", confPath,
            // -DNO_DETACH keeps httpd in the foreground. Without it, httpd
            // daemonises and Dallazo loses the captured stdout/stderr stream.
            "-DNO_DETACH",
        };

        // The working directory is the project directory, not the instance directory. The conf
        // itself uses absolute paths throughout, except the Windows module and mime.types paths,
        // which resolve against ServerRoot.
        var plan = new LaunchPlan(
            Executable: apache.Executable,
            Arguments: args,
            WorkingDirectory: project.Directory,
            PreviewUrl: url,
            TempFilesToCleanup: new[] { confPath });

        return Task.FromResult(ServerLaunchPreflight.Ready(plan, issues.ToArray()));
    }

    /// <remarks>
    /// Pure function: takes the resolved paths the preflight already checked
    /// for and renders a self-contained Apache config. Log paths and pid
    /// path all live under the instance directory.
    /// </remarks>
    private static string BuildHttpdConfig(
        ApacheInstall apache,
        string phpDir,
        string phpModuleAbsolutePath,
        string? phpTsAbsolutePath,
        string? modulesDirAbsolute,
        bool isWindows,
        int port,
        string documentRoot,
        string instanceDir,
        string tmpDir)
    {
        // Turns Windows separators into forward slashes, which Apache accepts on every platform.
        // Example: C:\php\php.ini becomes C:/php/php.ini.
        string ServerPath(string path) => path.Replace('\\', '/');

        // Emits the path for a `LoadModule <name> <path>` directive. On
        // Windows the module is referenced relative to ServerRoot
        // ("modules/mod_authn_core.so"); on Unix we emit absolute paths under
        // the resolved modules directory.
        string ModulePath(string moduleName)
        {
            // Maps a module name to its file name. Example: "authn_core_module" becomes
            // "mod_authn_core.so", and "mpm_event_module" becomes "mod_mpm_event.so".
            string file = "mod_" + moduleName.Replace("_module", string.Empty) + ".so";
            // The null check also makes Unix fall back to the relative form. Preflight blocks
            // earlier, so that never happens.
            if (isWindows || modulesDirAbsolute is null)
            {
                return "modules/" + file;
            }
            return ServerPath(Path.Combine(modulesDirAbsolute, file));
        }

        var b = new System.Text.StringBuilder(2048);

        // Header + ServerRoot.
        b.AppendLine("# Dallazo-managed Apache instance. Auto-generated; regenerated on every launch.");
        b.AppendLine($"# Project instance dir: {ServerPath(instanceDir)}");
        b.AppendLine($"# Host: {(isWindows ? "Windows" : "Unix")} / mod_php at {ServerPath(phpModuleAbsolutePath)}");
        b.AppendLine();
        b.AppendLine($"ServerRoot \"{ServerPath(apache.ServerRoot)}\"");
        b.AppendLine($"Listen 127.0.0.1:{port}");
        b.AppendLine($"ServerName 127.0.0.1:{port}");
        b.AppendLine();

        // ── Core modules ───────────────────────────────────────────────────
        b.AppendLine($"LoadModule {MpmModuleForHost} \"{ModulePath(MpmModuleForHost)}\"");
        if (!isWindows)
        {
            b.AppendLine($"LoadModule unixd_module \"{ModulePath("unixd_module")}\"");
        }
        foreach (var module in BaseModules)
        {
            b.AppendLine($"LoadModule {module} \"{ModulePath(module)}\"");
        }
        b.AppendLine();

        // ── PHP modules ────────────────────────────────────────────────────
        b.AppendLine("# PHP integration via mod_php.");
        // The LoadFile line must come before the php_module LoadModule line. Only the Windows
        // branch sets phpTsAbsolutePath, so Unix never emits it.
        if (phpTsAbsolutePath is not null)
        {
            b.AppendLine("# Windows requires the TS runtime DLL be loadable BEFORE mod_php — Unix");
            b.AppendLine("# linker resolves it as a sibling shared lib so this directive is omitted there.");
            b.AppendLine($"LoadFile \"{ServerPath(phpTsAbsolutePath)}\"");
        }
        b.AppendLine($"LoadModule php_module \"{ServerPath(phpModuleAbsolutePath)}\"");
        if (isWindows)
        {
            // PHPIniDir points mod_php at the PHP install's own php.ini.
            b.AppendLine($"PHPIniDir \"{ServerPath(phpDir)}\"");
        }
        b.AppendLine();

        // ── Per-project PHP tmp dir overrides ──────────────────────────────
        // Wrapped in <IfModule php_module> so the directives are skipped when
        // mod_php isn't loaded. Covers the three places PHP uses a temp dir.
        b.AppendLine("# Per-project PHP overrides. Redirects PHP's three tmp paths into the");
        b.AppendLine("# Dallazo instance directory so session_start / file uploads / tmpfile()");
        b.AppendLine("# never depend on the global php.ini's tmp paths being writable by the");
        b.AppendLine("# launched httpd — a constant source of \"Permission denied\" errors when");
        b.AppendLine("# Dallazo's user account differs from the WAMP service's, or when the");
        b.AppendLine("# Homebrew tmp dir has stricter permissions than expected.");
        // The IfModule guard means these overrides are skipped if php_module fails to load,
        // instead of causing a config parse error.
        b.AppendLine("<IfModule php_module>");
        b.AppendLine($"    php_admin_value session.save_path \"{ServerPath(tmpDir)}\"");
        b.AppendLine($"    php_admin_value upload_tmp_dir \"{ServerPath(tmpDir)}\"");
        b.AppendLine($"    php_admin_value sys_temp_dir \"{ServerPath(tmpDir)}\"");
        b.AppendLine("</IfModule>");
        b.AppendLine();

        // ── MIME types + document handling ──
        // On Windows, TypesConfig's relative form (`conf/mime.types`) resolves
        // against ServerRoot. On Unix we emit an absolute path keyed off
        // `<ServerRoot>/mime.types`.
        b.AppendLine("<IfModule mime_module>");
        if (isWindows)
        {
            b.AppendLine("    TypesConfig conf/mime.types");
        }
        else
        {
            // Unix assumes mime.types sits directly in ServerRoot rather than under conf/.
            b.AppendLine($"    TypesConfig \"{ServerPath(Path.Combine(apache.ServerRoot, "mime.types"))}\"");
        }
        b.AppendLine("    AddType application/x-httpd-php .php .phtml");
        b.AppendLine("    AddType application/x-httpd-php-source .phps");
        b.AppendLine("</IfModule>");
        b.AppendLine();

        b.AppendLine($"DocumentRoot \"{ServerPath(documentRoot)}\"");
        b.AppendLine($"<Directory \"{ServerPath(documentRoot)}\">");
        b.AppendLine("    Options Indexes FollowSymLinks");
        // AllowOverride All lets project .htaccess files apply. These are typically rewrite rules,
        // which is why rewrite_module is in BaseModules.
        b.AppendLine("    AllowOverride All");
        b.AppendLine("    Require all granted");
        b.AppendLine("    DirectoryIndex index.php index.html");
        b.AppendLine("</Directory>");
        b.AppendLine();

        // ── Logs ───────────────────────────────────────────────────────────
        b.AppendLine($"ErrorLog \"{ServerPath(Path.Combine(instanceDir, "error.log"))}\"");
        b.AppendLine("LogLevel warn");
        b.AppendLine("LogFormat \"%h %l %u %t \\\"%r\\\" %>s %b\" common");
        b.AppendLine($"CustomLog \"{ServerPath(Path.Combine(instanceDir, "access.log"))}\" common");

        // PidFile under the instance directory, unique per project.
        b.AppendLine($"PidFile \"{ServerPath(Path.Combine(instanceDir, "httpd.pid"))}\"");
        b.AppendLine();

        // ── Block-level restrictions ──────────────────────────────────────
        // Deny access to .ht* files such as .htaccess.
        b.AppendLine("# Lock down internal files from being served via HTTP.");
        // Matches any file name starting with ".ht", e.g. .htaccess and .htpasswd.
        b.AppendLine("<FilesMatch \"^\\.ht\">");
        b.AppendLine("    Require all denied");
        b.AppendLine("</FilesMatch>");

        return b.ToString();
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private static string ResolveDocumentRoot(Project project)
    {
        string? relative = project.WebServer?.DocumentRootRelative;
        // An empty or whitespace value, ".", or "./" all mean the project directory itself.
        if (string.IsNullOrWhiteSpace(relative) || relative is "." or "./")
        {
            return Path.GetFullPath(project.Directory);
        }

        // Rooted values are ignored on purpose, so the document root is always derived from
        // project.Directory.
        if (Path.IsPathRooted(relative))
        {
            // Turn a misconfigured absolute root into the project directory
            // rather than erroring out.
            return Path.GetFullPath(project.Directory);
        }

        // GetFullPath normalises the combined path. Example: "public" under /home/dev/site becomes
        // /home/dev/site/public.
        return Path.GetFullPath(Path.Combine(project.Directory, relative));
    }

    /// <summary>
    /// Pick the php*apache2_4.dll for this PHP install (Windows). Multiple
    /// builds have shipped over the years, so we pick the latest sorted by
    /// filename rather than hardcoding a version.
    /// </summary>
    internal static string? ResolvePhpApacheModule(string phpDir)
    {
        if (!Directory.Exists(phpDir)) return null;
        try
        {
            string[] matches = Directory.GetFiles(phpDir, "php*apache2_4.dll");
            if (matches.Length == 0) return null;
            // Ordinal, case-insensitive sort; the last name wins. The order is by character, not
            // by numeric version.
            Array.Sort(matches, StringComparer.OrdinalIgnoreCase);
            return Path.GetFileName(matches[^1]);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Windows-only: the thread-safe PHP runtime DLL (php*ts.dll) that
    /// mod_php expects to be loadable as a sibling. Excludes file names
    /// containing "apache".
    /// </summary>
    internal static string? ResolvePhpTsRuntime(string phpDir)
    {
        if (!Directory.Exists(phpDir)) return null;
        try
        {
            // The pattern also matches names containing "apache", which the loop below skips.
            string[] files = Directory.GetFiles(phpDir, "php*ts.dll");
            if (files.Length == 0) return null;
            // Returns the first non-apache match in the order GetFiles gives, which is not sorted.
            foreach (var f in files)
            {
                string name = Path.GetFileName(f);
                if (!name.Contains("apache", StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Locate <c>libphp.so</c> for the Unix flavour. First derives it from the
    /// PHP executable's install prefix, then falls back to well-known
    /// Homebrew, MAMP and system-package locations.
    /// </summary>
    internal static string? ResolveUnixPhpApacheModule(string phpExecutablePath)
    {
        // Resolve symlinks so /opt/homebrew/bin/php follows through to its
        // Cellar counterpart.
        try
        {
            string resolved = phpExecutablePath;
            try
            {
                // returnFinalTarget follows a chain of links to its end. A null result means the
                // path is not a link.
                var target = File.ResolveLinkTarget(phpExecutablePath, returnFinalTarget: true);
                if (target is not null)
                {
                    resolved = target.FullName;
                }
            }
            catch
            {
                // Not a symlink — keep the original path.
            }

            // Two GetDirectoryName steps go from bin/php up to the install prefix. Example:
            // <prefix>/bin/php gives <prefix>/lib/httpd/modules/libphp.so.
            string? exeDir = Path.GetDirectoryName(resolved); // .../<version>/bin
            if (!string.IsNullOrEmpty(exeDir))
            {
                // <bin>/.. = the install prefix
                string? phpFormulaDir = Path.GetDirectoryName(exeDir);
                if (!string.IsNullOrEmpty(phpFormulaDir))
                {
                    // Homebrew ships libphp.so under the prefix's
                    // `lib/httpd/modules/` subdir.
                    string candidate = Path.Combine(phpFormulaDir, "lib", "httpd", "modules", "libphp.so");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }
        catch
        {
            // Best-effort walk only — let the well-known-paths fallback below
            // produce a definitive answer if the path derivation misses.
        }

        // The first existing entry wins, so the list order sets priority when several installs
        // coexist.
        foreach (var candidate in WellKnownUnixModPhpPaths)
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>
    /// Locate the Apache `modules/` dir for the Unix flavour. First derives
    /// <c>lib/httpd/modules</c> from the httpd executable's install prefix,
    /// then falls back to the well-known system locations.
    /// </summary>
    internal static string? ResolveUnixModulesDirectory(Dallazo.Core.Models.ApacheInstall apache)
    {
        try
        {
            string resolved = apache.Executable;
            try
            {
                var target = File.ResolveLinkTarget(apache.Executable, returnFinalTarget: true);
                if (target is not null)
                {
                    resolved = target.FullName;
                }
            }
            catch
            {
                // Not a symlink — keep the original path.
            }

            string? exeDir = Path.GetDirectoryName(resolved);
            if (!string.IsNullOrEmpty(exeDir))
            {
                // Same prefix walk as for PHP. Example: <prefix>/bin/httpd gives
                // <prefix>/lib/httpd/modules.
                string? prefixDir = Path.GetDirectoryName(exeDir);
                if (!string.IsNullOrEmpty(prefixDir))
                {
                    string candidate = Path.Combine(prefixDir, "lib", "httpd", "modules");
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }
        catch
        {
            // Best-effort walk only — fall back to the well-known paths below.
        }

        // The first existing directory wins, so list order decides between coexisting Apache
        // installs.
        foreach (var candidate in WellKnownUnixApacheModulesDirs)
        {
            if (Directory.Exists(candidate)) return candidate;
        }

        return null;
    }
}
