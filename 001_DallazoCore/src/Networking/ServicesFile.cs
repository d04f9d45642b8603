using System.Globalization;
using Dallazo.Core.Models;

namespace Dallazo.Core.Networking;

/// <summary>
/// The service names of /etc/services (on Windows, the same file under drivers\etc), which the
/// network inspectors show beside each port.
/// </summary>
public static class ServicesFile
{
    public static Dictionary<(int Port, NetworkProtocol Protocol), string> Read() => Read("/etc/services");

    /// <summary>"http 80/tcp www # WorldWideWeb HTTP" -> (80, Tcp) = "http". The first name wins.</summary>
    public static Dictionary<(int Port, NetworkProtocol Protocol), string> Read(string path)
    {
        var map = new Dictionary<(int, NetworkProtocol), string>();
        try
        {
            foreach (var raw in File.ReadLines(path))
            {
                var hash = raw.IndexOf('#');
                var parts = (hash >= 0 ? raw[..hash] : raw).Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                var slash = parts[1].IndexOf('/');
                if (slash < 0 || !int.TryParse(parts[1].AsSpan(0, slash), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)) continue;
                var protocol = parts[1][(slash + 1)..] switch
                {
                    "tcp" => NetworkProtocol.Tcp,
                    "udp" => NetworkProtocol.Udp,
                    _ => (NetworkProtocol?)null,
                };
                if (protocol is { } p) map.TryAdd((port, p), parts[0]);
            }
        }
        catch
        {
            // No services database: names stay empty.
        }
        return map;
    }
}
