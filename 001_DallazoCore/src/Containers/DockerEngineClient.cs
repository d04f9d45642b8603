/*
 * Talks to the Docker Engine HTTP API through one shared HttpClient whose address is only a
 * placeholder: the handler's ConnectCallback hands every new connection to ConnectAsync, which
 * walks the provider's candidates and returns a named pipe, Unix socket or TCP stream. Single
 * requests (ping, inspect, one-shot stats, version, start, stop, restart) turn transport, status
 * and JSON failures into false or null plus a log entry, while ListContainersAsync and the streams
 * let them throw. Stats and events are read as newline-delimited JSON through ReadLinesAsync. Logs
 * arrive either as raw TTY text or as Docker's multiplexed frames rebuilt into lines.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Containers;

/// <summary>
/// <see cref="IDockerClient"/> over the Docker Engine HTTP API. Each connection goes to the first
/// endpoint of <see cref="IDockerSocketProvider.GetCandidates"/> that accepts it, so a daemon
/// started after Dallazo is found on the next call. Paths are unversioned: the daemon answers in
/// its own API version.
/// </summary>
public sealed class DockerEngineClient : IDockerClient, IDisposable
{
    /// <summary>
    /// Content type of a log stream that interleaves stdout and stderr frames (non-TTY containers).
    /// </summary>
    private const string MultiplexedStream = "application/vnd.docker.multiplexed-stream";

    /// <summary>
    /// Case-insensitive matching lets the records bind keys whatever their casing, such as the
    /// event stream's lowercase time to DockerEvent.Time.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Stats are the one snake_case payload of the API.
    /// </summary>
    private static readonly JsonSerializerOptions StatsJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Asked for candidates each time the handler opens a new connection, not once at construction.
    /// </summary>
    private readonly IDockerSocketProvider _sockets;
    private readonly ILogger<DockerEngineClient> _logger;
    /// <summary>
    /// Shared by every call; pooled connections are reused, so ConnectAsync runs only when the pool
    /// needs a fresh connection.
    /// </summary>
    private readonly HttpClient _http;

    public DockerEngineClient(IDockerSocketProvider sockets, ILogger<DockerEngineClient> logger)
    {
        _sockets = sockets ?? throw new ArgumentNullException(nameof(sockets));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // No overall timeout: logs, stats and events are long-lived streams ended by cancellation.
        _http = new HttpClient(new SocketsHttpHandler { ConnectCallback = ConnectAsync, ConnectTimeout = TimeSpan.FromSeconds(5) })
        {
            // The host only fills the Host header and lets relative paths such as "_ping" resolve;
            // ConnectAsync ignores it. ConnectTimeout bounds the whole callback, so the 2 s pipe
            // wait and every socket attempt share those 5 seconds.
            BaseAddress = new Uri("http://localhost/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// A non-success status returns false without logging; transport failures, including no
    /// endpoint accepting, return false with a debug entry; cancellation still throws.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync("_ping", cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            _logger.LogDebug(ex, "Docker is not reachable");
            return false;
        }
    }

    /// <summary>
    /// Without all=true the daemon lists only running containers. Nothing is caught here: a
    /// non-success status throws HttpRequestException, and a JSON null body gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DockerContainerSummary>> ListContainersAsync(
        bool allContainers = false,
        CancellationToken cancellationToken = default)
    {
        var list = await _http.GetFromJsonAsync<List<DockerContainerSummary>>(
            allContainers ? "containers/json?all=true" : "containers/json", JsonOptions, cancellationToken).ConfigureAwait(false);
        return list ?? [];
    }

    public async Task<DockerContainerDetail?> InspectContainerAsync(
        string idOrName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync($"containers/{Escape(idOrName)}/json", cancellationToken).ConfigureAwait(false);
            // An unknown container (404) and a daemon error both end up as null, like a transport
            // failure, so callers can't tell them apart.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Inspecting container {Container} answered {Status}", idOrName, (int)response.StatusCode);
                return null;
            }

            return await response.Content.ReadFromJsonAsync<DockerContainerDetail>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        {
            _logger.LogDebug(ex, "Inspecting container {Container} failed", idOrName);
            return null;
        }
    }

    /// <summary>
    /// A non-success status throws from SendForStreamAsync, and a malformed line throws
    /// JsonException out of the enumeration; a line reading null is skipped.
    /// </summary>
    public async IAsyncEnumerable<DockerStatsPayload> StreamStatsAsync(
        string idOrName,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var line in ReadLinesAsync($"containers/{Escape(idOrName)}/stats?stream=true", cancellationToken).ConfigureAwait(false))
        {
            var payload = JsonSerializer.Deserialize<DockerStatsPayload>(line, StatsJsonOptions);
            if (payload is not null)
            {
                yield return payload;
            }
        }
    }

    public async Task<DockerStatsPayload?> GetOneStatsAsync(
        string idOrName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // one-shot skips the daemon's second reading, so precpu_stats comes back empty and CPU
            // deltas are left to the caller.
            using var response = await _http.GetAsync($"containers/{Escape(idOrName)}/stats?stream=false&one-shot=true", cancellationToken).ConfigureAwait(false);
            // Non-success returns null without a log entry, unlike the failures caught below.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<DockerStatsPayload>(StatsJsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        {
            _logger.LogDebug(ex, "Reading stats of container {Container} failed", idOrName);
            return null;
        }
    }

    /// <summary>
    /// No t parameter is sent, so the daemon uses the container's own stop timeout; see PostAsync
    /// for how the answer maps to a bool.
    /// </summary>
    public Task<bool> StopContainerAsync(string idOrName, CancellationToken cancellationToken = default)
        => PostAsync($"containers/{Escape(idOrName)}/stop", cancellationToken);

    public Task<bool> StartContainerAsync(string idOrName, CancellationToken cancellationToken = default)
        => PostAsync($"containers/{Escape(idOrName)}/start", cancellationToken);

    public Task<bool> RestartContainerAsync(string idOrName, CancellationToken cancellationToken = default)
        => PostAsync($"containers/{Escape(idOrName)}/restart", cancellationToken);

    /// <summary>
    /// follow=true keeps the response open until the container stops or the token is cancelled, and
    /// with no tail parameter the whole log history comes first.
    /// </summary>
    public async IAsyncEnumerable<string> StreamLogsAsync(
        string idOrName,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var response = await SendForStreamAsync(
            $"containers/{Escape(idOrName)}/logs?follow=true&stdout=true&stderr=true", cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        // The daemon's Content-Type decides the format; anything other than the multiplexed type
        // is read as plain text.
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, MultiplexedStream, StringComparison.OrdinalIgnoreCase))
        {
            // TTY containers send the raw terminal output.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } rawLine)
            {
                yield return rawLine;
            }

            yield break;
        }

        // Each frame: 1 byte stream type, 3 zero bytes, 4 bytes big-endian payload length. A frame
        // need not end on a line break, so text is cut into lines across frames.
        var header = new byte[8];
        var pending = string.Empty;
        while (await ReadFullyAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            // The stream-type byte is not looked at, so stdout and stderr lines come out merged in
            // arrival order. Example: header 01 00 00 00 00 00 00 0C announces a 12-byte payload.
            var payload = new byte[System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4))];
            // A frame cut short by the end of the stream ends the loop; the text still pending is
            // yielded below.
            if (!await ReadFullyAsync(stream, payload, cancellationToken).ConfigureAwait(false))
            {
                break;
            }

            // Example: pending "ab" plus payload "c\nde" gives ["abc", "de"]; "abc" is yielded and
            // "de" waits for the next frame. A payload ending in "\n" leaves an empty last
            // element, so pending becomes "".
            var lines = (pending + Encoding.UTF8.GetString(payload)).Split('\n');
            for (var i = 0; i < lines.Length - 1; i++)
            {
                // Strips the carriage return of CRLF line ends.
                yield return lines[i].TrimEnd('\r');
            }

            pending = lines[^1];
        }

        // Yields the last partial line when the stream closes without a final newline.
        if (pending.Length > 0)
        {
            yield return pending;
        }
    }

    public async Task<DockerVersionInfo?> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, which the
            // catch turns into null.
            return await _http.GetFromJsonAsync<DockerVersionInfo>("version", JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException)
        {
            _logger.LogDebug(ex, "Reading the Docker version failed");
            return null;
        }
    }

    public async IAsyncEnumerable<DockerEvent> StreamEventsAsync(
        string containerIdFilter,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A container id of "abc" gives {"container":["abc"]}, escaped into the query. With no
        // since or until the daemon sends only events from now on, until cancellation.
        var filters = JsonSerializer.Serialize(new Dictionary<string, string[]> { ["container"] = [containerIdFilter] });
        await foreach (var line in ReadLinesAsync($"events?filters={Uri.EscapeDataString(filters)}", cancellationToken).ConfigureAwait(false))
        {
            var ev = JsonSerializer.Deserialize<DockerEvent>(line, JsonOptions);
            if (ev is not null)
            {
                yield return ev;
            }
        }
    }

    /// <summary>
    /// Disposing the HttpClient also disposes its handler and the pooled connections.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Sends an empty body. 2xx and 304 give true, so stopping an already stopped container counts
    /// as success; cancellation is not caught and still throws.
    /// </summary>
    private async Task<bool> PostAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.PostAsync(path, content: null, cancellationToken).ConfigureAwait(false);
            // 304 means the container already was in the requested state.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotModified)
            {
                return true;
            }

            // Any other status, such as 404 for an unknown container, is logged as a warning and
            // gives false.
            _logger.LogWarning("Docker POST {Path} answered {Status}", path, (int)response.StatusCode);
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            _logger.LogWarning(ex, "Docker POST {Path} failed", path);
            return false;
        }
    }

    private async Task<HttpResponseMessage> SendForStreamAsync(string path, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once headers arrive, so an endless body (logs, stats,
        // events) can be read as it comes instead of being buffered.
        var response = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // On failure the response is disposed here and its status travels in the exception; on
            // success the caller owns and disposes it.
            response.Dispose();
            throw new HttpRequestException($"Docker GET {path} answered {(int)response.StatusCode}", null, response.StatusCode);
        }

        return response;
    }

    /// <summary>
    /// Newline-delimited JSON streams (stats, events).
    /// </summary>
    private async IAsyncEnumerable<string> ReadLinesAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var response = await SendForStreamAsync(path, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            // Empty lines are dropped so JsonSerializer, which throws on an empty string, never
            // sees one.
            if (line.Length > 0)
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// The context's host and port are ignored. Candidates are tried in order; only the listed
    /// exception types move on to the next, so cancellation or the connect timeout aborts at once.
    /// </summary>
    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        Exception? last = null;
        foreach (var endpoint in _sockets.GetCandidates())
        {
            try
            {
                return await OpenAsync(endpoint, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or IOException or TimeoutException or FormatException)
            {
                last = ex;
            }
        }

        // Reached when every candidate failed or the list was empty; the inner exception is the
        // last failure, null if nothing was tried.
        throw new HttpRequestException("No Docker endpoint accepted a connection.", last);
    }

    private static async ValueTask<Stream> OpenAsync(DockerEndpoint endpoint, CancellationToken cancellationToken)
    {
        switch (endpoint.Kind)
        {
            case DockerEndpointKind.NamedPipe:
                // "." is the local machine.
                var pipe = new NamedPipeClientStream(".", endpoint.Address, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    // Waits at most 2000 ms for the pipe server; a timeout throws
                    // TimeoutException, which ConnectAsync treats as this endpoint failing.
                    await pipe.ConnectAsync(2000, cancellationToken).ConfigureAwait(false);
                    return pipe;
                }
                catch
                {
                    // Disposes the half-opened pipe on any failure so no handle is left behind,
                    // then rethrows.
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

            // Covers UnixSocket and Tcp; any kind other than NamedPipe or UnixSocket is treated as
            // TCP.
            default:
                var unix = endpoint.Kind == DockerEndpointKind.UnixSocket;
                var socket = unix
                    ? new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
                    : new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    EndPoint target = unix ? new UnixDomainSocketEndPoint(endpoint.Address) : ParseHostPort(endpoint.Address);
                    await socket.ConnectAsync(target, cancellationToken).ConfigureAwait(false);
                    // ownsSocket makes disposing the stream close the socket, so the HTTP
                    // handler's disposal releases both.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
        }
    }

    /// <summary>
    /// Splits at the last colon: "dockerhost:2376" gives host "dockerhost" and port 2376, and a
    /// bare "dockerhost" gets 2375, Docker's plain-TCP port. A non-numeric port throws
    /// FormatException, which ConnectAsync catches.
    /// </summary>
    private static DnsEndPoint ParseHostPort(string address)
    {
        var colon = address.LastIndexOf(':');
        return colon < 0
            ? new DnsEndPoint(address, 2375)
            : new DnsEndPoint(address[..colon], int.Parse(address[(colon + 1)..], System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// ReadExactlyAsync either fills the whole buffer or throws EndOfStreamException when the
    /// stream ends first; that case becomes false. A zero-length payload buffer returns true at
    /// once.
    /// </summary>
    private static async Task<bool> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// Percent-encodes the id or name so it stays one path segment: "/web" becomes "%2Fweb" and
    /// cannot add segments or a query.
    /// </summary>
    private static string Escape(string idOrName) => Uri.EscapeDataString(idOrName);
}
