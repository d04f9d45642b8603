using System.Text;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

#pragma warning disable CA1416

namespace Dallazo.Core.WebServers;

/// <summary>
/// Nginx + PHP-CGI server template. Spawns two cooperating processes
/// from a generated launch script:
/// <list type="number">
///   <item>
///     <description>
///       Detached <c>php-cgi.exe -b 127.0.0.1:&lt;fpm port&gt;</c> on its own
///       loopback port. <see cref="LaunchPlan"/>'s job-object graph picks
///       this process up automatically because it's a child of the
///       launch script's cmd.exe.
///     </description>
///   </item>
///   <item>
///     <description>
///       Foreground <c>nginx.exe -p &lt;instance prefix&gt; -c
///       &lt;generated config&gt; -g "daemon off;"</c>, which serves the
///       document root on the project's loopback port and proxies
///       <c>*.php</c> through FastCGI to the first process.
///     </description>
///   </item>
/// </list>
/// Windows uses <c>cmd.exe</c> as launcher to inherit Job Object membership.
/// macOS/Linux uses <c>/bin/sh</c> as launcher.
/// </summary>
public sealed class NginxFpmTemplate : IServerTemplate
{
    private readonly IPortAllocator _ports;

    public NginxFpmTemplate(IPortAllocator ports)
    {
        // Null is rejected here so a missing allocator fails at construction rather than during
        // the first preflight.
        _ports = ports ?? throw new ArgumentNullException(nameof(ports));
    }

    public WebServerKind Kind => WebServerKind.NginxFpm;
    public string DisplayName => "Nginx + PHP-CGI";

    public bool IsAvailable(ToolchainSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Both tools are required; the php-cgi binary itself is only checked later in preflight,
        // so availability can be true while preflight still blocks.
        return snapshot.Nginx is not null && snapshot.Php is not null;
    }

    public Task<ServerLaunchPreflight> PreflightAsync(
        Project project,
        ToolchainSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(snapshot);

        var issues = new List<PreflightIssue>();
        bool isWindows = OperatingSystem.IsWindows();
        string phpCgiExeName = isWindows ? "php-cgi.exe" : "php-cgi";

        // 1. Both halves of the FastCGI stack must be on disk. PHP ships
        //    php-cgi alongside php-fpm on macOS (Homebrew) and Linux (most
        //    distros) — if it's missing, the user's homebrew/apt install
        //    is the problem, not our toolchain detection.
        var nginx = snapshot.Nginx;
        if (nginx is null)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                isWindows
                    ? "Nginx (nginx.exe) was not detected. Install Nginx, Laragon, or add nginx.exe to your PATH."
                    : "Nginx was not detected. Install via `brew install nginx` (macOS) or your distro's package manager (Linux)."));
            // Each blocking check returns at once with a single error, so the caller never sees
            // more than one Error per run.
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        var php = snapshot.Php;
        if (php is null)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                $"PHP was not detected. Nginx + PHP-CGI needs {phpCgiExeName} to handle .php requests."));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // php-cgi is looked up only in the same directory as the detected php executable; a
        // php-cgi elsewhere on PATH is not found.
        string phpDir = Path.GetDirectoryName(php.Executable) ?? string.Empty;
        string phpCgiPath = Path.Combine(phpDir, phpCgiExeName);
        if (!File.Exists(phpCgiPath))
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                $"{phpCgiExeName} was not found next to {(isWindows ? "php.exe" : "php")} in {phpDir}. " +
                "The PHP install does not include the FastCGI binary. On macOS, `brew install php` ships php-cgi alongside php-fpm; on Linux, install the `php-cgi` package."));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // 2. Project basics.
        if (string.IsNullOrWhiteSpace(project.Directory) || !Directory.Exists(project.Directory))
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Project directory does not exist: {project.Directory}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }
        // A rooted or "." DocumentRootRelative resolves to the project directory itself; see
        // ResolveDocumentRoot.
        string documentRoot = ResolveDocumentRoot(project);
        if (!Directory.Exists(documentRoot))
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Document root does not exist: {documentRoot}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // 3. Two ports: the user-facing web port (preferred if set) and a
        //    free loopback port for the FastCGI endpoint.
        int webPort;
        // A preferred port must be in range and free, otherwise preflight blocks; there is no
        // fallback to an automatic port.
        if (project.WebServer?.PreferredPort is { } preferred)
        {
            if (preferred is < 1 or > 65535)
            {
                issues.Add(new PreflightIssue(PreflightSeverity.Error,
                    $"Configured port {preferred} is outside the valid range 1–65535."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
            }
            if (!_ports.IsPortFree(preferred))
            {
                issues.Add(new PreflightIssue(PreflightSeverity.Error,
                    $"Port {preferred} is already in use."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
            }
            webPort = preferred;
        }
        else
        {
            // This call sits outside any try block, so an allocator exception here propagates to
            // the caller instead of becoming a PreflightIssue.
            webPort = _ports.AllocateFree(preferredStart: 8000);
        }

        int fpmPort;
        try
        {
            // The FastCGI port is searched from 9100 and the web port from 8000. Both are taken
            // before anything binds them, so the two could coincide if the allocator reserves
            // nothing.
            fpmPort = _ports.AllocateFree(preferredStart: 9100);
        }
        catch (Exception ex)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Could not allocate a FastCGI port for php-cgi.exe: {ex.Message}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // This is only a warning: the plan is still returned Ready and carries the warning.
        if (!snapshot.Database.IsRunning)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Warning,
                "No local MySQL/MariaDB process detected. WordPress and Magento need a running database."));
        }

        // 4. Per-instance filesystem layout under %LOCALAPPDATA%\Dallazo\http-instances\<projectId>\
        //    so different projects don't trample each other's logs / config / temp.
        string instanceDir;
        string phpTempDir;
        try
        {
            // The order matters because logs and temp are created before the config that names
            // them is written. This call returns the path under WebServerPaths.InstancesRoot,
            // which ends in Dallazo, not the folder named in the comment above.
            instanceDir = WebServerPaths.EnsureInstanceDirectory(project.Id);
            // Nginx writes error.log and access.log directly into instanceDir, so the logs folder
            // is not referenced by the generated config.
            Directory.CreateDirectory(Path.Combine(instanceDir, "logs"));
            // The temp subdirectory is the parent of the client_body, proxy and other Nginx temp
            // paths in the config. The tmp directory created next is a different folder, used by
            // PHP.
            Directory.CreateDirectory(Path.Combine(instanceDir, "temp"));
            phpTempDir = WebServerPaths.EnsureTempDirectory(project.Id);
        }
        catch (Exception ex)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Could not create instance directory: {ex.Message}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        string nginxConfPath = Path.Combine(instanceDir, "nginx.conf");
        string launchScriptName = isWindows ? "launch.cmd" : "launch.sh";
        string launchScriptPath = Path.Combine(instanceDir, launchScriptName);
        try
        {
            // Both files are rewritten on every preflight, so any hand edits to them are lost. They
            // are written as UTF-8 without a BOM (WriteAllText's default), which neither nginx nor
            // the shell would skip on the first line.
            File.WriteAllText(nginxConfPath,
                BuildNginxConfig(webPort, fpmPort, documentRoot, instanceDir, nginx.ConfDirectory));

            string launchScriptContent = isWindows
                ? BuildWindowsLaunchScript(nginx.Executable, nginx.Prefix, nginxConfPath, phpCgiPath, fpmPort, phpTempDir)
                : BuildUnixLaunchScript(nginx.Executable, nginx.Prefix, nginxConfPath, phpCgiPath, fpmPort, phpTempDir);
            File.WriteAllText(launchScriptPath, launchScriptContent);

            // A failure to set the mode is swallowed, because the script is run as an argument to
            // /bin/sh and does not need its own execute bit.
            if (!isWindows)
            {
                try
                {
                    // The resulting mode is 0755.
                    File.SetUnixFileMode(launchScriptPath,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                        | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                        | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                }
                catch
                {
                    /* Best-effort: Unix file mode setting not critical for launch */
                }
            }
        }
        catch (Exception ex)
        {
            issues.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Could not write nginx config or launch script: {ex.Message}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(issues.ToArray()));
        }

        // 5. Launcher: cmd.exe on Windows (Job Object inheritance), /bin/sh on Unix.
        string launcherExe;
        string[] launcherArgs;
        if (isWindows)
        {
            // On Windows cmd.exe runs the script so that php-cgi and nginx become its children.
            launcherExe = GetCmdExePath();
            launcherArgs = new[] { "/c", launchScriptPath };
        }
        else
        {
            launcherExe = "/bin/sh";
            launcherArgs = new[] { launchScriptPath };
        }

        var plan = new LaunchPlan(
            Executable: launcherExe,
            Arguments: launcherArgs,
            WorkingDirectory: project.Directory,
            PreviewUrl: new Uri($"http://127.0.0.1:{webPort}/"),
            TempFilesToCleanup: new[] { nginxConfPath, launchScriptPath });

        return Task.FromResult(ServerLaunchPreflight.Ready(plan, issues.ToArray()));
    }

    /// <summary>
    /// Generates a minimal single-server nginx config that serves the
    /// project's document root and routes <c>*.php</c> URIs to the php-cgi
    /// process. Paths are Nginx-style forward slashes (translated by
    /// <c>NginxPath</c>) to avoid backslash-escape confusion.
    /// <para>
    /// The <c>client_body_temp_path</c> / <c>proxy_temp_path</c> /
    /// <c>fastcgi_temp_path</c> / <c>uwsgi_temp_path</c> / <c>scgi_temp_path</c>
    /// directives redirect Nginx's internal bookkeeping (POST body buffers,
    /// proxied responses, FastCGI buffers) off the default
    /// <c>C:\nginx\temp\</c> path into a per-instance directory. Required
    /// for Nginx ≥ 1.28, which bails with <c>CreateFile() failed</c> when
    /// any of those root paths can't be written — a real risk on locked-
    /// down Windows installs where <c>C:\nginx\</c> is admin-only.
    /// </para>
    /// </summary>
    private static string BuildNginxConfig(int webPort, int fpmPort, string documentRoot, string instanceDir, string confDirectory)
    {
        // Only backslashes are changed. A path containing a double quote would still break the
        // quoted Nginx string.
        static string NginxPath(string path) => path.Replace('\\', '/');

        var sb = new StringBuilder(1024);
        sb.AppendLine("# Dallazo-managed Nginx instance. Auto-generated; regenerated on every launch.");
        sb.AppendLine();
        sb.AppendLine("worker_processes 1;");
        sb.AppendLine($"error_log \"{NginxPath(Path.Combine(instanceDir, "error.log"))}\";");
        sb.AppendLine($"pid \"{NginxPath(Path.Combine(instanceDir, "nginx.pid"))}\";");
        sb.AppendLine();
        sb.AppendLine("events {");
        sb.AppendLine("    worker_connections 256;");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("http {");
        // nginx resolves a relative include against this config's own folder (instanceDir), so
        // mime.types and fastcgi_params are named in the install's conf folder.
        sb.AppendLine($"    include       \"{NginxPath(Path.Combine(confDirectory, "mime.types"))}\";");
        sb.AppendLine("    default_type  application/octet-stream;");
        sb.AppendLine($"    access_log    \"{NginxPath(Path.Combine(instanceDir, "access.log"))}\";");
        sb.AppendLine();
        sb.AppendLine($"    client_body_temp_path \"{NginxPath(Path.Combine(instanceDir, "temp", "client_body"))}\";");
        sb.AppendLine($"    proxy_temp_path       \"{NginxPath(Path.Combine(instanceDir, "temp", "proxy"))}\";");
        sb.AppendLine($"    fastcgi_temp_path     \"{NginxPath(Path.Combine(instanceDir, "temp", "fastcgi"))}\";");
        sb.AppendLine($"    uwsgi_temp_path       \"{NginxPath(Path.Combine(instanceDir, "temp", "uwsgi"))}\";");
        sb.AppendLine($"    scgi_temp_path        \"{NginxPath(Path.Combine(instanceDir, "temp", "scgi"))}\";");
        sb.AppendLine();
        sb.AppendLine("    sendfile on;");
        sb.AppendLine("    keepalive_timeout 65;");
        sb.AppendLine();
        sb.AppendLine("    server {");
        sb.AppendLine($"        listen 127.0.0.1:{webPort};");
        sb.AppendLine("        server_name 127.0.0.1;");
        sb.AppendLine($"        root \"{NginxPath(documentRoot)}\";");
        sb.AppendLine("        index index.php index.html index.htm;");
        sb.AppendLine();
        sb.AppendLine("        # Standard front-controller pattern: try the file, then a directory,");
        sb.AppendLine("        # then fall through to index.php so framework routers (WordPress, Laravel,");
        sb.AppendLine("        # Symfony, ...) handle clean-URL requests.");
        sb.AppendLine("        location / {");
        // A missing file or directory is rewritten to /index.php with the original query string
        // kept in $args.
        sb.AppendLine("            try_files $uri $uri/ /index.php?$args;");
        sb.AppendLine("        }");
        sb.AppendLine();
        sb.AppendLine("        location ~ \\.php$ {");
        sb.AppendLine($"            fastcgi_pass 127.0.0.1:{fpmPort};");
        sb.AppendLine("            fastcgi_index index.php;");
        // SCRIPT_FILENAME is built from the root set above plus the matched URI. For example, root
        // C:/site and URI /a/b.php give C:/site/a/b.php.
        sb.AppendLine("            fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name;");
        sb.AppendLine($"            include \"{NginxPath(Path.Combine(confDirectory, "fastcgi_params"))}\";");
        sb.AppendLine("        }");
        sb.AppendLine();
        sb.AppendLine("        # Don't serve dotfiles by default — keeps .git, .env etc. private.");
        sb.AppendLine("        location ~ /\\. {");
        sb.AppendLine("            deny all;");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>
    /// Generates a small batch script that (1) spawns php-cgi in FastCGI
    /// mode on the allocated port with its temp paths redirected into the
    /// per-project directory, then (2) runs nginx in the foreground with
    /// our generated config.
    /// </summary>
    private static string BuildWindowsLaunchScript(
        string nginxExecutable,
        string nginxPrefix,
        string nginxConfPath,
        string phpCgi,
        int fpmPort,
        string phpTmpDir)
    {
        var sb = new StringBuilder(640);
        sb.AppendLine("@echo off");
        sb.AppendLine("REM Dallazo-managed nginx + php-cgi wrapper. Regenerated each launch.");
        sb.AppendLine("setlocal");
        sb.AppendLine();
        sb.AppendLine("REM 1. Spawn php-cgi in FastCGI mode (-b binds to a TCP port). Detached so");
        sb.AppendLine("REM    the wrapper continues into nginx without blocking; both are children");
        sb.AppendLine("REM    of cmd.exe and end up in the Job Object Dallazo owns.");
        sb.AppendLine("REM    The -d flags redirect PHP's three tmp paths into the per-project");
        sb.AppendLine("REM    instance directory so session_start / file uploads / tmpfile() don't");
        sb.AppendLine("REM    fail with EACCES on the WAMP/XAMPP global tmp paths.");
        // The paths are wrapped in double quotes with no escaping, so a path that contains a
        // double quote breaks this command line.
        sb.AppendLine($"start \"\" /B \"{phpCgi}\" -d \"session.save_path={phpTmpDir}\" -d \"upload_tmp_dir={phpTmpDir}\" -d \"sys_temp_dir={phpTmpDir}\" -b 127.0.0.1:{fpmPort}");
        sb.AppendLine();
        sb.AppendLine("REM 2. Run nginx in the foreground so the wrapper stays alive while it serves");
        sb.AppendLine("REM    requests. -p sets the Nginx prefix; -c points at our generated config.");
        // -g "daemon off;" keeps nginx in the foreground, so the script, and with it the launched
        // process, lives as long as nginx does.
        sb.AppendLine($"\"{nginxExecutable}\" -p \"{nginxPrefix}\" -c \"{nginxConfPath}\" -g \"daemon off;\"");

        return sb.ToString();
    }

    /// <summary>
    /// Generates a POSIX shell script (/bin/sh) equivalent to
    /// <see cref="BuildWindowsLaunchScript"/>. Uses POSIX single-quote
    /// escaping via <c>'...\'...'</c> for paths with spaces or quotes.
    /// The script uses <c>exec</c> to make nginx the foreground process so
    /// the shell's PID equals nginx's PID — clean signal handling without an
    /// extra sh process sitting between us and the server.
    /// </summary>
    private static string BuildUnixLaunchScript(
        string nginxExecutable,
        string nginxPrefix,
        string nginxConfPath,
        string phpCgi,
        int fpmPort,
        string phpTmpDir)
    {
        var sb = new StringBuilder(640);
        sb.AppendLine("#!/bin/sh");
        sb.AppendLine("# Dallazo-managed nginx + php-cgi wrapper. Regenerated each launch.");
        sb.AppendLine("# -e: exit on first error (php-cgi failing to bind = bail before nginx tries");
        sb.AppendLine("#     to proxy to a non-existent backend).");
        sb.AppendLine("set -e");
        sb.AppendLine();
        sb.AppendLine("# 1. Spawn php-cgi in FastCGI mode (-b binds to a TCP port). Backgrounded with");
        sb.AppendLine("#    & so the wrapper continues into nginx without blocking; both processes");
        sb.AppendLine("#    inherit the process group, which is what Dallazo's signal-based stop");
        sb.AppendLine("#    relies on. The -d flags redirect PHP's three tmp paths into the per-");
        sb.AppendLine("#    project instance dir so session_start / file uploads / tmpfile() don't");
        sb.AppendLine("#    fail with EACCES on the global tmp paths.");
        // Every interpolated value goes through QuoteForShell, so spaces and quotes in paths reach
        // the programs unchanged.
        sb.AppendLine($"{QuoteForShell(phpCgi)} \\");
        sb.AppendLine($"    -d {QuoteForShell("session.save_path=" + phpTmpDir)} \\");
        sb.AppendLine($"    -d {QuoteForShell("upload_tmp_dir=" + phpTmpDir)} \\");
        sb.AppendLine($"    -d {QuoteForShell("sys_temp_dir=" + phpTmpDir)} \\");
        // The trailing & backgrounds php-cgi, so set -e does not see a failed bind; nginx starts
        // anyway.
        sb.AppendLine($"    -b 127.0.0.1:{fpmPort} &");
        sb.AppendLine();
        sb.AppendLine("# 2. Run nginx in the foreground. exec replaces the shell with nginx so the");
        sb.AppendLine("#    wrapper's PID becomes nginx's PID — clean signal delivery, no extra sh");
        sb.AppendLine("#    process sitting between Dallazo and the server. -p sets the nginx prefix;");
        sb.AppendLine("#    -c points at our generated config.");
        // exec must come last because it replaces the shell, and nothing after it would run.
        sb.AppendLine($"exec {QuoteForShell(nginxExecutable)} \\");
        sb.AppendLine($"    -p {QuoteForShell(nginxPrefix)} \\");
        sb.AppendLine($"    -c {QuoteForShell(nginxConfPath)} \\");
        sb.AppendLine($"    -g {QuoteForShell("daemon off;")}");

        return sb.ToString();
    }

    internal static string QuoteForShell(string value)
    {
        // An empty or null value becomes an explicit empty argument rather than vanishing from the
        // command line.
        if (string.IsNullOrEmpty(value))
            return "''";

        // Each ' is replaced by closing the quote, adding an escaped quote and reopening. For
        // example, it's becomes 'it'\''s'.
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    private static string ResolveDocumentRoot(Project project)
    {
        var rel = project.WebServer?.DocumentRootRelative;
        if (string.IsNullOrWhiteSpace(rel) || rel is "." or "./")
            return Path.GetFullPath(project.Directory);

        // An absolute DocumentRootRelative is ignored and the project directory is served; a
        // relative path containing ".." can still resolve outside the project.
        if (Path.IsPathRooted(rel))
            return Path.GetFullPath(project.Directory);

        return Path.GetFullPath(Path.Combine(project.Directory, rel));
    }

    private static string GetCmdExePath()
    {
        // Honor COMSPEC when it points at an existing file. Otherwise fall
        // back to %SystemRoot%\System32\cmd.exe, then to plain "cmd.exe".
        var fromEnv = Environment.GetEnvironmentVariable("COMSPEC");
        // COMSPEC is used only if it names an existing file; otherwise the search falls through.
        if (!string.IsNullOrEmpty(fromEnv) && File.Exists(fromEnv))
            return fromEnv;

        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        if (!string.IsNullOrEmpty(systemRoot))
        {
            var pathFromRoot = Path.Combine(systemRoot, "System32", "cmd.exe");
            if (File.Exists(pathFromRoot))
                return pathFromRoot;
        }

        // The last fallback is a bare name, which leaves it to PATH resolution when the process
        // starts.
        return "cmd.exe";
    }
}
