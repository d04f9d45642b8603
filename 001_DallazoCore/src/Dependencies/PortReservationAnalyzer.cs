/*
 * Collects the ports a project is expected to bind from its stored settings, as one reservation
 * per port. Sources are checked in a fixed order: the web server's preferred port, then port flags
 * and PORT= assignments in the launch command, then a PORT environment override, then dependency
 * endpoints. Because a port is only added when not yet present, the first source to claim a port
 * keeps its source and description. The final list is sorted by port ascending.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Dependencies;

/// <summary>
/// Default port-reservation analyzer. Walks a project's persisted config and pulls out every port it
/// expects to bind.
/// </summary>
public sealed class PortReservationAnalyzer : IPortReservationAnalyzer
{
    /// <summary>
    /// Matches --port, -p or --listen in any letter case, at the start or after whitespace, then
    /// spaces or '=' and 2 to 5 digits; "serve --port=8080" yields 8080, single-digit ports never
    /// match, and 99999 is captured but dropped by IsValidPort.
    /// </summary>
    private static readonly Regex PortFlagRegex = new(@"(?:^|\s)(?:--port|-p|--listen)[\s=]+(\d{2,5})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive and must follow the start or whitespace, so "MYPORT=3000" does not match
    /// while "PORT=3000 node app" yields 3000.
    /// </summary>
    private static readonly Regex PortEnvRegex = new(@"(?:^|\s)PORT=(\d{2,5})", RegexOptions.Compiled);

    public IReadOnlyList<PortReservation> Analyze(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var reservations = new Dictionary<int, PortReservation>();

        // Assigned without a presence check because it is the first source, so the web server
        // profile always wins a shared port.
        if (project.WebServer?.PreferredPort is { } preferred && IsValidPort(preferred))
        {
            reservations[preferred] = new PortReservation(
                preferred,
                PortSource.WebServerProfile,
                $"{LookupKindName(project.WebServer!.Kind)} listens on {preferred}");
        }

        if (!string.IsNullOrWhiteSpace(project.LaunchCommand))
        {
            foreach (var port in ExtractPortsFromCommand(project.LaunchCommand))
            {
                if (!reservations.ContainsKey(port))
                {
                    reservations[port] = new PortReservation(port, PortSource.LaunchCommand, $"Launch command binds {port}");
                }
            }
        }

        // The environment override is recorded with PortSource.LaunchCommand and is ignored when
        // its value is not an integer in 1..65535 or the port is already reserved.
        if (project.EnvironmentOverrides?.Count > 0 &&
            project.EnvironmentOverrides.TryGetValue("PORT", out var portEnv) &&
            int.TryParse(portEnv, NumberStyles.Integer, CultureInfo.InvariantCulture, out var portEnvValue) &&
            IsValidPort(portEnvValue) &&
            !reservations.ContainsKey(portEnvValue))
        {
            reservations[portEnvValue] = new PortReservation(portEnvValue, PortSource.LaunchCommand, $"PORT environment variable binds {portEnvValue}");
        }

        if (project.Dependencies is { Count: > 0 })
        {
            foreach (var dep in project.Dependencies)
            {
                // Http and Elasticsearch dependencies are skipped; every other kind is treated as
                // binding a TCP port.
                if (!IsTcpKind(dep.Kind))
                {
                    continue;
                }

                if (TryParsePort(dep.Endpoint, out var port) && !reservations.ContainsKey(port))
                {
                    reservations[port] = new PortReservation(port, PortSource.Dependency, $"{dep.Name} expects {port}");
                }
            }
        }

        return reservations.Values.OrderBy(r => r.Port).ToList();
    }

    private static IEnumerable<int> ExtractPortsFromCommand(string command)
    {
        foreach (Match match in PortFlagRegex.Matches(command))
        {
            if (int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) && IsValidPort(port))
            {
                yield return port;
            }
        }

        foreach (Match match in PortEnvRegex.Matches(command))
        {
            if (int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) && IsValidPort(port))
            {
                yield return port;
            }
        }
    }

    private static bool IsTcpKind(DependencyKind kind) => kind is not (DependencyKind.Http or DependencyKind.Elasticsearch);

    private static bool TryParsePort(string? endpoint, out int port)
    {
        port = 0;
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        // The last colon is used, so "db:5432" gives 5432; endpoints with no colon or ending in a
        // colon give no port.
        var separator = endpoint.LastIndexOf(':');
        if (separator < 0 || separator == endpoint.Length - 1)
        {
            return false;
        }

        return int.TryParse(endpoint[(separator + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
            && IsValidPort(port);
    }

    private static bool IsValidPort(int port) => port is > 0 and <= 65535;

    /// <summary>
    /// Any kind without a case here is described as "Web server".
    /// </summary>
    private static string LookupKindName(WebServerKind kind) => kind switch
    {
        WebServerKind.PhpBuiltIn => "PHP built-in server",
        WebServerKind.ApacheStandalone => "Apache",
        WebServerKind.NginxFpm => "Nginx",
        _ => "Web server"
    };
}
