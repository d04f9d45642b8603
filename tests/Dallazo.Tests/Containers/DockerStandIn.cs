/*
 * Starts the StandInEngine web app on a Unix socket in a temp folder, fed by a containers.json the
 * class writes itself, and builds a DockerEngineClient whose only socket candidate is that path.
 * StartAsync writes the file, starts the app and only then creates the client. DisposeAsync undoes
 * the same steps in reverse order.
 */
using Dallazo.Core.Containers;
using Dallazo.Stubs.DockerEngine;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Containers;

/// <summary>
/// Starts the Docker Engine stand-in on a temp socket, over a container file of the test's own,
/// and a client that reaches it the way the program's socket providers name it.
/// </summary>
internal sealed class DockerStandIn : IAsyncDisposable, IDockerSocketProvider
{
    /// <summary>
    /// The id given to shop-web-1 in the file; tests compare listed and inspected ids against it.
    /// </summary>
    public const string WebId = "3f4e9a1c2b7d8e6f5a4b3c2d1e0f9a8b7c6d5e4f3a2b1c0d9e8f7a6b5c4d3e2f";

    private readonly string _dir = Directory.CreateTempSubdirectory("dz-docker-").FullName;
    private WebApplication? _app;

    public string SocketPath => Path.Combine(_dir, "docker.sock");

    /// <summary>
    /// Set only by StartAsync, so it is usable only on an instance that StartAsync returned.
    /// </summary>
    public DockerEngineClient Client { get; private set; } = null!;

    public static async Task<DockerStandIn> StartAsync()
    {
        var standIn = new DockerStandIn();
        var containersFile = Path.Combine(standIn._dir, "containers.json");
        // shop-web-1 is running, with a pid, stats, labels and two log lines. shop-db-1 is stopped
        // and gives no id.
        File.WriteAllText(containersFile, $$"""
            { "containers": [
              { "id": "{{WebId}}", "name": "shop-web-1", "image": "nginx:1.27", "running": true, "pid": 4242, "exitCode": 137,
                "labels": { "com.docker.compose.service": "web" },
                "cpuPercent": 25, "memoryBytes": 150000000, "inactiveFileBytes": 50000000, "pids": 9,
                "networkRxBytesPerSec": 1000000, "networkTxBytesPerSec": 0,
                "logs": [ "ready", "GET / 200" ] },
              { "name": "shop-db-1", "image": "postgres:16", "running": false, "pid": 4300 }
            ] }
            """);
        standIn._app = StandInEngine.Create(containersFile, standIn.SocketPath);
        await standIn._app.StartAsync();
        // The class is passed in as its own socket provider, so the client tries only this socket.
        standIn.Client = new DockerEngineClient(standIn, NullLogger<DockerEngineClient>.Instance);
        return standIn;
    }

    public IReadOnlyList<DockerEndpoint> GetCandidates()
        => [new DockerEndpoint(DockerEndpointKind.UnixSocket, SocketPath)];

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the app, and the folder holding the socket and the file is
        // removed last.
        Client.Dispose();
        await _app!.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }
}
