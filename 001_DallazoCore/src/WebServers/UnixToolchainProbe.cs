/*
 * Detects PHP, Apache, Nginx, a fixed table of developer tools and a running MariaDB or MySQL
 * server, and publishes the result as one snapshot. RefreshAsync holds a one-slot semaphore,
 * starts the PHP, Apache, Nginx and per-tool probes together, waits for all of them, and then
 * reads the process list synchronously for the database status. Each probe resolves its executable
 * with Find, searching PATH entries and then the extra folders, and runs it through RunAsync. The
 * generated regexes parse the combined stdout and stderr that RunAsync returns. After the
 * semaphore is released, the new snapshot is logged and raised through Updated. Derived classes
 * supply the extra folders, the Apache executable names and the process list.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.WebServers;

/// <summary>
/// The Linux and macOS toolchain probe: finds PHP, Apache, Nginx and the developer tools on PATH
/// plus the platform's extra folders and asks each for its version. The database status comes from
/// a running <c>mysqld</c> / <c>mariadbd</c> among the processes the platform lists.
/// </summary>
public abstract partial class UnixToolchainProbe : IToolchainProbe
{
    /// <summary>
    /// Covers both the wait for exit and the reads of both streams. When it expires, the process
    /// tree is killed and the output counts as empty, so a tool that hangs is still listed but with
    /// a null version.
    /// </summary>
    private static readonly TimeSpan VersionTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Each tool kind with the executable to look for and the arguments that print its version.</summary>
    private static readonly (ToolKind Kind, string Executable, string[] VersionArgs)[] ToolTable =
    [
        (ToolKind.NodeJs, "node", ["--version"]),
        (ToolKind.Python, "python3", ["--version"]),
        (ToolKind.DotnetSdk, "dotnet", ["--version"]),
        (ToolKind.Java, "java", ["-version"]),
        (ToolKind.Go, "go", ["version"]),
        (ToolKind.Rust, "rustc", ["--version"]),
        (ToolKind.Ruby, "ruby", ["--version"]),
        (ToolKind.Dart, "dart", ["--version"]),
        (ToolKind.Deno, "deno", ["--version"]),
        (ToolKind.Bun, "bun", ["--version"]),
        (ToolKind.Postgres, "psql", ["--version"]),
        (ToolKind.MongoDb, "mongod", ["--version"]),
        (ToolKind.Redis, "redis-server", ["--version"]),
        (ToolKind.Sqlite, "sqlite3", ["--version"]),
        (ToolKind.Git, "git", ["--version"]),
        (ToolKind.Docker, "docker", ["--version"]),
        (ToolKind.Npm, "npm", ["--version"]),
        (ToolKind.Pnpm, "pnpm", ["--version"]),
        (ToolKind.Yarn, "yarn", ["--version"]),
        (ToolKind.Pip, "pip3", ["--version"]),
        (ToolKind.Cargo, "cargo", ["--version"]),
        (ToolKind.Composer, "composer", ["--version"]),
    ];

    private readonly ILogger _logger;
    private readonly ISystemClock _clock;
    /// <summary>
    /// Searched only after every PATH entry, so a name present in both resolves to the PATH copy.
    /// </summary>
    private readonly string[] _extraDirs;
    /// <summary>
    /// Tried in order, and the first name that exists on disk wins even if a later one would also
    /// resolve.
    /// </summary>
    private readonly string[] _apacheExecutables;
    /// <summary>
    /// Initial and maximum count of 1, so only one probe body runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _probeGate = new(1, 1);

    /// <param name="extraDirs">Folders searched after PATH.</param>
    /// <param name="apacheExecutables">Apache's executable names, in the order they are tried.</param>
    protected UnixToolchainProbe(ILogger logger, ISystemClock clock, string[] extraDirs, string[] apacheExecutables)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _extraDirs = extraDirs;
        _apacheExecutables = apacheExecutables;
        // Current is never null, even before any probe has run.
        Current = ToolchainSnapshot.Empty(_clock.UtcNow);
    }

    /// <summary>
    /// Raised after each completed refresh, outside the semaphore. Handlers run synchronously
    /// before RefreshAsync returns its snapshot.
    /// </summary>
    public event EventHandler<ToolchainSnapshot>? Updated;

    /// <summary>
    /// Replaced as a whole on each refresh, never changed in place.
    /// </summary>
    public ToolchainSnapshot Current { get; private set; }

    /// <summary>
    /// Set only when a refresh completes without throwing, so a cancelled first probe leaves it
    /// false.
    /// </summary>
    public bool HasEverProbed { get; private set; }

    /// <summary>
    /// Before the first refresh completes, every caller runs a full RefreshAsync. Two early callers
    /// therefore probe one after the other on the gate.
    /// </summary>
    public Task<ToolchainSnapshot> EnsureProbedAsync(CancellationToken cancellationToken = default)
        => HasEverProbed ? Task.FromResult(Current) : RefreshAsync(cancellationToken);

    public async Task<ToolchainSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // One probe at a time; a caller that waited gets the snapshot of the probe it waited on
        // plus its own.
        await _probeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The three server probes and all tool probes are started before any is awaited, so
            // their version commands run concurrently under the same token.
            var php = ProbePhpAsync(cancellationToken);
            var apache = ProbeApacheAsync(cancellationToken);
            var nginx = ProbeNginxAsync(cancellationToken);
            // WhenAll keeps ToolTable order in its result array, so Tools lists the found tools in
            // table order.
            var tools = Task.WhenAll(ToolTable.Select(t => ProbeToolAsync(t.Kind, t.Executable, t.VersionArgs, cancellationToken)));
            // If a probe throws, for instance on cancellation, the await rethrows. Current and
            // HasEverProbed keep their old values, and the finally still releases the gate.
            await Task.WhenAll(php, apache, nginx, tools).ConfigureAwait(false);

            // The database check runs here, inside the gate and after the other probes. OfType
            // drops the null entries of tools that were not found.
            Current = new ToolchainSnapshot(
                php.Result,
                apache.Result,
                nginx.Result,
                ProbeDatabase(),
                tools.Result.OfType<DetectedTool>().ToList(),
                _clock.UtcNow);
            // Set only after Current is assigned, so EnsureProbedAsync never treats the initial
            // empty snapshot as probed.
            HasEverProbed = true;
        }
        finally
        {
            // Released in finally so that a cancelled or failed probe does not block later
            // refreshes.
            _probeGate.Release();
        }
        _logger.LogInformation("Toolchain probe: PHP {Php}, Apache {Apache}, Nginx {Nginx}, {Count} tools.",
            Current.Php?.Version ?? "-", Current.Apache?.Version ?? "-", Current.Nginx?.Version ?? "-", Current.Tools.Count);
        Updated?.Invoke(this, Current);
        return Current;
    }

    private async Task<PhpInstall?> ProbePhpAsync(CancellationToken ct)
    {
        // When no php file is found, Php is null in the snapshot.
        if (Find("php") is not { } exe) return null;
        // "PHP 8.2.7 (cli) (built: ...)"
        var output = await RunAsync(exe, ["-v"], ct).ConfigureAwait(false);
        // A failed or timed-out run gives empty output and a null version, but the install is
        // still reported because the file exists.
        return new PhpInstall(exe, ParseVersion(output), ToolSource.Path);
    }

    private async Task<ApacheInstall?> ProbeApacheAsync(CancellationToken ct)
    {
        // Select is lazy, so Find stops at the first name that resolves. With names ["apache2",
        // "httpd"] and only httpd on disk, apache2 is searched first and then httpd is used.
        if (_apacheExecutables.Select(Find).FirstOrDefault(e => e is not null) is not { } exe) return null;
        // "Server version: Apache/2.4.57 (Debian)" ... " -D HTTPD_ROOT="/etc/apache2""
        var output = await RunAsync(exe, ["-V"], ct).ConfigureAwait(false);
        var root = HttpdRootRegex().Match(output);
        // The Apache/ token is preferred over the first dotted number in the output. For "Server
        // version: Apache/2.4.57 (Debian)", group 1 is "2.4.57". Without that token, the version
        // falls back to ParseVersion.
        var version = ApacheVersionRegex().Match(output);
        return new ApacheInstall(
            exe,
            root.Success ? root.Groups[1].Value : null,
            version.Success ? version.Groups[1].Value : ParseVersion(output),
            ToolSource.Path);
    }

    private async Task<NginxInstall?> ProbeNginxAsync(CancellationToken ct)
    {
        if (Find("nginx") is not { } exe) return null;
        // "nginx version: nginx/1.22.1" ... "configure arguments: --prefix=/usr/share/nginx
        // --conf-path=/etc/nginx/nginx.conf ..."; without --conf-path the config is <prefix>/conf/nginx.conf.
        var output = await RunAsync(exe, ["-V"], ct).ConfigureAwait(false);
        var prefixMatch = NginxPrefixRegex().Match(output);
        // \S+ ends the prefix at the first whitespace. Without --prefix, the prefix is the
        // executable's grandparent folder: "/usr/sbin/nginx" gives "/usr", and a path with no two
        // parent levels gives "/".
        var prefix = prefixMatch.Success ? prefixMatch.Groups[1].Value : Path.GetDirectoryName(Path.GetDirectoryName(exe)) ?? "/";
        var confPath = NginxConfPathRegex().Match(output);
        return new NginxInstall(
            exe,
            prefix,
            ParseVersion(output) ?? string.Empty,
            ToolSource.Path,
            confPath.Success ? Path.GetDirectoryName(Path.Combine(prefix, confPath.Groups[1].Value))! : Path.Combine(prefix, "conf"));
    }

    private async Task<DetectedTool?> ProbeToolAsync(ToolKind kind, string executable, string[] versionArgs, CancellationToken ct)
    {
        if (Find(executable) is not { } exe) return null;
        var output = await RunAsync(exe, versionArgs, ct).ConfigureAwait(false);
        // A tool that is found but prints no dotted number is still listed, with a null version.
        return new DetectedTool(kind, exe, ParseVersion(output), ToolSource.Path);
    }

    /// <summary>The running processes' ids and names, as the platform lists them.</summary>
    protected abstract IEnumerable<(int Pid, string? Name)> RunningProcesses();

    /// <summary>The first running MariaDB or MySQL server; NotDetected when none runs.</summary>
    private DatabaseStatus ProbeDatabase()
    {
        try
        {
            // Returns on the first match in enumeration order, so when both servers run, whichever
            // the platform lists first wins.
            foreach (var (pid, name) in RunningProcesses())
            {
                // Names are matched exactly and case-sensitively, and a null name maps to Unknown.
                var engine = name switch
                {
                    "mariadbd" => DatabaseEngine.MariaDb,
                    "mysqld" => DatabaseEngine.MySql,
                    _ => DatabaseEngine.Unknown,
                };
                if (engine != DatabaseEngine.Unknown) return new DatabaseStatus(true, engine, pid);
            }
        }
        catch
        {
            // The process list is unreadable: reported as not detected.
        }
        return DatabaseStatus.NotDetected;
    }

    private string? Find(string name)
    {
        // PATH is split on ':' with empty entries dropped, so "::" adds no current-folder entry.
        // An unset PATH leaves only the extra folders.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Concat(_extraDirs);
        foreach (var dir in dirs)
        {
            var candidate = Path.Combine(dir, name);
            // File.Exists is false for directories and does not check the execute permission.
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Standard output and error together (java and nginx print their version on stderr); empty on failure or timeout.</summary>
    private static async Task<string> RunAsync(string exe, string[] args, CancellationToken ct)
    {
        try
        {
            // Input is redirected and closed at once, so a tool that reads stdin gets end-of-file
            // instead of waiting.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi)!;
            process.StandardInput.Close();
            // The linked token fires on either caller cancellation or VersionTimeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(VersionTimeout);
            // Both streams are read concurrently, before the wait for exit, so neither pipe can
            // fill up and stall the child.
            var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                // Stdout comes first, so ParseVersion picks a stdout version over anything printed
                // on stderr.
                return await stdout.ConfigureAwait(false) + "\n" + await stderr.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A failure to kill, for example because the process already exited, is ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                // Tells caller cancellation, which is rethrown, apart from the timeout, which
                // yields empty output.
                ct.ThrowIfCancellationRequested();
                return string.Empty;
            }
        }
        catch (OperationCanceledException)
        {
            // Lets cancellation pass the catch-all below so that RefreshAsync sees it.
            throw;
        }
        catch
        {
            // Covers start failures such as a non-executable file, including a null result from
            // Process.Start.
            return string.Empty;
        }
    }

    /// <summary>First dotted number: "git version 2.39.5" -> "2.39.5", "v20.11.1" -> "20.11.1".</summary>
    internal static string? ParseVersion(string output)
    {
        // At least one dot is required: "Python 3" gives null, and "1.2.3-beta" gives "1.2.3".
        var match = VersionRegex().Match(output);
        return match.Success ? match.Value : null;
    }

    [GeneratedRegex(@"\d+(\.\d+)+")]
    private static partial Regex VersionRegex();

    [GeneratedRegex(@"Apache/(\d+(\.\d+)+)")]
    private static partial Regex ApacheVersionRegex();

    /// <summary>
    /// Captures the text between the quotes, which cannot itself contain a quote.
    /// </summary>
    [GeneratedRegex("HTTPD_ROOT=\"([^\"]+)\"")]
    private static partial Regex HttpdRootRegex();

    [GeneratedRegex(@"--prefix=(\S+)")]
    private static partial Regex NginxPrefixRegex();

    [GeneratedRegex(@"--conf-path=(\S+)")]
    private static partial Regex NginxConfPathRegex();
}
