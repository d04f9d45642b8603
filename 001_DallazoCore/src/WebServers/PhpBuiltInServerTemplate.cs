using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.WebServers;

/// <summary>
/// Runs <c>php -d session.save_path=… -S 127.0.0.1:&lt;port&gt;
/// -t &lt;project&gt;</c> directly. Lowest-friction option when PHP
/// is already detected: no Nginx config, no FastCGI wiring. Best suited
/// for quick iteration on single-project PHP work where the dev doesn't
/// need to test front-controller routing for WordPress / Laravel.
/// </summary>
public sealed class PhpBuiltInServerTemplate : IServerTemplate
{
    private readonly IPortAllocator _ports;

    public PhpBuiltInServerTemplate(IPortAllocator ports)
    {
        _ports = ports ?? throw new ArgumentNullException(nameof(ports));
    }

    public WebServerKind Kind => WebServerKind.PhpBuiltIn;
    public string DisplayName => "PHP built-in server";

    public bool IsAvailable(ToolchainSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Only the php executable is required here; no php-cgi is needed.
        return snapshot.Php is not null;
    }

    public Task<ServerLaunchPreflight> PreflightAsync(
        Project project,
        ToolchainSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(snapshot);

        var errors = new List<PreflightIssue>();

        // 1. PHP toolchain is detected.
        var php = snapshot.Php;
        if (php is null)
        {
            errors.Add(new PreflightIssue(PreflightSeverity.Error,
                "PHP was not detected. Install XAMPP, WAMP, Laragon, or add php.exe to your PATH."));
            return Task.FromResult(ServerLaunchPreflight.Blocked(errors.ToArray()));
        }

        // 2. Project was resolvable.
        if (string.IsNullOrWhiteSpace(project.Directory) || !Directory.Exists(project.Directory))
        {
            errors.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Project directory does not exist: {project.Directory}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(errors.ToArray()));
        }

        var documentRoot = ResolveDocumentRoot(project);
        if (!Directory.Exists(documentRoot))
        {
            errors.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Document root does not exist: {documentRoot}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(errors.ToArray()));
        }

        // 3. Port allocation: honor the project's preferred port when set,
        //    otherwise pick a free one in the conventional dev range.
        int port;
        if (project.WebServer?.PreferredPort is { } preferred)
        {
            // The rules are the same as in the Nginx template: an invalid or busy preferred port
            // blocks instead of falling back to an automatic port.
            if (preferred is < 1 or > 65535)
            {
                errors.Add(new PreflightIssue(PreflightSeverity.Error,
                    $"Configured port {preferred} is outside the valid range 1–65535."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(errors.ToArray()));
            }
            if (!_ports.IsPortFree(preferred))
            {
                errors.Add(new PreflightIssue(PreflightSeverity.Error,
                    $"Port {preferred} is already in use."));
                return Task.FromResult(ServerLaunchPreflight.Blocked(errors.ToArray()));
            }
            port = preferred;
        }
        else
        {
            // No try block surrounds this call, so an allocator exception escapes preflight
            // instead of being reported as an issue.
            port = _ports.AllocateFree(preferredStart: 8000);
        }

        // 4. Ensure the per-project PHP session/temp directory exists. The
        //    PHP built-in server defaults session.save_path to %TEMP%/sess_*,
        //    which breaks under Dallazo because the Job Object blocks the
        //    user-profile temp path from the spawned child ("Permission
        //    denied" / "headers already sent" on every request).
        string phpTempDir;
        try
        {
            // This is the same tmp directory the Nginx template uses for the same project. Running
            // both servers for one project at once would share session files.
            phpTempDir = WebServerPaths.EnsureTempDirectory(project.Id);
        }
        catch (Exception ex)
        {
            errors.Add(new PreflightIssue(PreflightSeverity.Error,
                $"Could not create per-project temp directory: {ex.Message}"));
            return Task.FromResult(ServerLaunchPreflight.Blocked(errors.ToArray()));
        }

        var previewUrl = new Uri($"http://127.0.0.1:{port}/");

        // 5. Build launch plan. session.save_path / upload_tmp_dir /
        //    sys_temp_dir are redirected into %LOCALAPPDATA%\Dallazo\http-instances\
        //    <projectId>\tmp so session_start / file uploads / tmpfile() all
        //    work without needing global temp access.
        var plan = new LaunchPlan(
            Executable: php.Executable,
            Arguments: new[]
            {
                "-d", "session.save_path=" + phpTempDir,
                "-d", "upload_tmp_dir="    + phpTempDir,
                "-d", "sys_temp_dir="      + phpTempDir,
                "-S", $"127.0.0.1:{port}",
                "-t", documentRoot,
            },
            WorkingDirectory: project.Directory,
            PreviewUrl: previewUrl,
            TempFilesToCleanup: Array.Empty<string>());

        return Task.FromResult(ServerLaunchPreflight.Ready(plan, errors.ToArray()));
    }

    /// <summary>
    /// Resolves the absolute path of the directory the built-in server
    /// should serve from. Joins <c>project.Directory</c> with
    /// <see cref="WebServerProfile.DocumentRootRelative"/> when set;
    /// otherwise returns the project directory itself.
    /// </summary>
    private static string ResolveDocumentRoot(Project project)
    {
        var rel = project.WebServer?.DocumentRootRelative;
        if (string.IsNullOrWhiteSpace(rel) || rel is "." or "./")
            return Path.GetFullPath(project.Directory);

        // A rooted value falls back to the project directory; it is never served as given.
        if (Path.IsPathRooted(rel))
            return Path.GetFullPath(project.Directory);

        return Path.GetFullPath(Path.Combine(project.Directory, rel));
    }
}
