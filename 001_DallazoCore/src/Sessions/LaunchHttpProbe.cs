using Dallazo.Core.Abstractions;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Asks http://127.0.0.1:{port}/ for an answer; any HTTP status counts as responding.
/// </summary>
public sealed class LaunchHttpProbe : ILaunchHttpProbe
{
    /// <summary>
    /// Shared by all probes. After 2 s the request is cancelled, and the probe reports false.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    public async Task<bool> IsRespondingAsync(int port, CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns once headers arrive, without reading the body. Any status, such as 404 or
            // 500, counts as responding.
            using var response = await Http.GetAsync($"http://127.0.0.1:{port}/", HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
