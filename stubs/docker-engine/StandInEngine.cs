// Stand-in for the Docker Engine, which can't run on the machines Dallazo is built on. It listens on a
// Unix socket and answers the Engine API calls that Dallazo.Core's
// DockerEngineClient makes (_ping, version, containers list/inspect/stats/logs/start/stop/restart,
// events) about the containers listed in a JSON file (see sample-containers.json). Each container
// has a state, resource figures (CPU % of the machine, memory, pids, byte rates) and log lines;
// start, stop and restart change the state it reports and raise the matching events. The Docker
// CLI is not a goal: only the unversioned paths the Dallazo client uses are served.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Dallazo.Stubs.DockerEngine;

public static class StandInEngine
{
    private static readonly JsonSerializerOptions FileOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Answers are written with the names spelled as on the wire.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Builds the engine over <paramref name="containersJsonPath"/>, listening on
    /// <paramref name="socketPath"/> (a stale socket file there is replaced). Not started.
    /// </summary>
    public static WebApplication Create(string containersJsonPath, string socketPath)
    {
        var file = JsonSerializer.Deserialize<EngineFile>(File.ReadAllText(containersJsonPath), FileOptions)
            ?? throw new InvalidDataException($"{containersJsonPath} holds no engine description");
        var engine = new Engine(file);

        File.Delete(socketPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.ListenUnixSocket(socketPath));
        var app = builder.Build();

        app.MapGet("/_ping", () => Results.Text("OK"));
        app.MapGet("/version", () => Results.Json(
            new { Version = file.Version ?? "27.3.1-standin", ApiVersion = file.ApiVersion ?? "1.47", Os = "linux", Arch = "amd64" }, WireOptions));

        // Docker's filters, limit and size parameters are ignored here; only all is read. Status
        // is a bare "Up" without Docker's elapsed time.
        app.MapGet("/containers/json", (bool? all) => Results.Json(
            engine.Containers.Where(c => all == true || c.Running).Select(c => new
            {
                Id = c.Id,
                Names = new[] { "/" + c.Name },
                Image = c.Image,
                State = c.Running ? "running" : "exited",
                Status = c.Running ? "Up" : $"Exited ({c.ExitCode})",
                Labels = c.Labels ?? new Dictionary<string, string>(),
            }), WireOptions));

        app.MapGet("/containers/{id}/json", (string id) => engine.Find(id) is { } c
            ? Results.Json(new
            {
                Id = c.Id,
                Name = "/" + c.Name,
                Image = c.Image,
                State = new { Status = c.Running ? "running" : "exited", Running = c.Running, Pid = c.Running ? c.Pid : 0, ExitCode = c.ExitCode },
            }, WireOptions)
            : NoSuchContainer(id));

        app.MapGet("/containers/{id}/stats", async (string id, bool? stream, HttpContext http) =>
        {
            if (engine.Find(id) is not { } c)
            {
                await NoSuchContainer(id).ExecuteAsync(http);
                return;
            }

            http.Response.ContentType = "application/json";
            // Docker fills precpu_stats for stream=false unless one-shot=true is also given; this
            // stub always answers as one-shot.
            if (stream == false)
            {
                // Answered as a one-shot reading: precpu_stats stays empty.
                await http.Response.WriteAsync(JsonSerializer.Serialize(engine.Stats(c, precpu: null).Payload, WireOptions) + "\n");
                return;
            }

            object? precpu = null;
            while (!http.RequestAborted.IsCancellationRequested)
            {
                var (payload, cpu) = engine.Stats(c, precpu);
                await http.Response.WriteAsync(JsonSerializer.Serialize(payload, WireOptions) + "\n");
                await http.Response.Body.FlushAsync();
                precpu = cpu;
                await Task.Delay(1000, http.RequestAborted).ContinueWith(_ => { });
            }
        });

        app.MapGet("/containers/{id}/logs", async (string id, bool? follow, HttpContext http) =>
        {
            if (engine.Find(id) is not { } c)
            {
                await NoSuchContainer(id).ExecuteAsync(http);
                return;
            }

            // Non-TTY framing: stream type 1 (stdout), three zero bytes, big-endian length.
            http.Response.ContentType = "application/vnd.docker.multiplexed-stream";
            // Every line is framed as stdout. Docker's stdout, stderr, tail, since and timestamps
            // parameters are ignored here, though Docker honours them.
            foreach (var line in c.Logs ?? [])
            {
                var payload = Encoding.UTF8.GetBytes(line + "\n");
                var header = new byte[8];
                header[0] = 1;
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), payload.Length);
                await http.Response.Body.WriteAsync(header);
                await http.Response.Body.WriteAsync(payload);
            }

            await http.Response.Body.FlushAsync();
            if (follow == true && c.Running)
            {
                // A followed log ends when the container stops, as Docker's does.
                await Task.Delay(Timeout.Infinite, CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, c.StopSignal.Token).Token)
                    .ContinueWith(_ => { });
            }
        });

        foreach (var action in new[] { "start", "stop", "restart" })
        {
            app.MapPost($"/containers/{{id}}/{action}", (string id) =>
                engine.Find(id) is not { } c ? NoSuchContainer(id) : engine.Apply(c, action) ? Results.NoContent() : Results.StatusCode(304));
        }

        app.MapGet("/events", async (string? filters, HttpContext http) =>
        {
            // Only the container filter is applied. Other filters, and since and until, are
            // ignored here, unlike in Docker.
            var wanted = filters is null
                ? null
                : JsonSerializer.Deserialize<Dictionary<string, string[]>>(filters)?.GetValueOrDefault("container");
            var channel = Channel.CreateUnbounded<(Container Container, string Action)>();
            engine.Raised += OnRaised;
            try
            {
                http.Response.ContentType = "application/json";
                await http.Response.Body.FlushAsync();
                await foreach (var (c, action) in channel.Reader.ReadAllAsync(http.RequestAborted))
                {
                    var attributes = new Dictionary<string, string> { ["name"] = c.Name, ["image"] = c.Image ?? "" };
                    if (action == "die")
                    {
                        attributes["exitCode"] = c.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // Events carry only Type, Action, Actor and time; Docker also sends fields
                    // such as scope and timeNano.
                    var ev = new { Type = "container", Action = action, Actor = new { ID = c.Id, Attributes = attributes }, time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                    await http.Response.WriteAsync(JsonSerializer.Serialize(ev, WireOptions) + "\n");
                    await http.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                engine.Raised -= OnRaised;
            }

            void OnRaised(Container c, string action)
            {
                if (wanted is null || wanted.Any(w => engine.Find(w) == c))
                {
                    channel.Writer.TryWrite((c, action));
                }
            }
        });

        return app;
    }

    private static IResult NoSuchContainer(string id)
        => Results.Json(new { message = $"No such container: {id}" }, WireOptions, statusCode: 404);

    private sealed class Engine
    {
        /// <summary>
        /// The host's CPU time counter starts at a non-zero value, as a real host's does.
        /// </summary>
        private const long HostCpuBaseNs = 1_000_000_000_000;

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _gate = new();

        public Engine(EngineFile file)
        {
            Containers = file.Containers ?? [];
            foreach (var c in Containers)
            {
                c.Id ??= Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(c.Name)));
                c.RunningSince = c.Running ? _clock.Elapsed : null;
            }
        }

        public List<Container> Containers { get; }

        public event Action<Container, string>? Raised;

        /// <summary>
        /// Full id, unique id prefix or name, as Docker accepts.
        /// </summary>
        public Container? Find(string idOrName)
            => Containers.FirstOrDefault(c => c.Id == idOrName || c.Name == idOrName.TrimStart('/'))
               ?? (Containers.Count(c => c.Id!.StartsWith(idOrName, StringComparison.Ordinal)) == 1
                   ? Containers.First(c => c.Id!.StartsWith(idOrName, StringComparison.Ordinal))
                   : null);

        /// <summary>
        /// False when the container already was in the requested state (Docker's 304).
        /// </summary>
        public bool Apply(Container c, string action)
        {
            lock (_gate)
            {
                if ((action == "start" && c.Running) || (action == "stop" && !c.Running))
                {
                    return false;
                }

                if (c.Running)
                {
                    c.RanFor += _clock.Elapsed - c.RunningSince!.Value;
                    c.Running = false;
                    c.StopSignal.Cancel();
                    Raised?.Invoke(c, "die");
                    Raised?.Invoke(c, "stop");
                }

                if (action != "stop")
                {
                    c.Running = true;
                    c.RunningSince = _clock.Elapsed;
                    c.StopSignal = new CancellationTokenSource();
                    Raised?.Invoke(c, "start");
                }

                if (action == "restart")
                {
                    Raised?.Invoke(c, "restart");
                }

                return true;
            }
        }

        /// <summary>
        /// Counters grow at the file's rates for as long as the container has run, so deltas
        /// between two readings give back those rates. <paramref name="precpu"/> is the CPU part of
        /// the reading before, in a stream.
        /// </summary>
        public (object Payload, object CpuStats) Stats(Container c, object? precpu)
        {
            lock (_gate)
            {
                var now = _clock.Elapsed;
                var ran = (c.RanFor + (c.Running ? now - c.RunningSince!.Value : TimeSpan.Zero)).TotalSeconds;
                var cpus = Environment.ProcessorCount;
                long Bytes(double perSec) => (long)(perSec * ran);
                var cpu = new
                {
                    cpu_usage = new { total_usage = (long)(ran * 1e9 * cpus * c.CpuPercent / 100) },
                    system_cpu_usage = HostCpuBaseNs + (long)(now.TotalSeconds * 1e9 * cpus),
                    online_cpus = cpus,
                };
                var payload = new
                {
                    read = DateTimeOffset.UtcNow,
                    pids_stats = new { current = c.Running ? c.Pids : 0 },
                    cpu_stats = cpu,
                    precpu_stats = precpu ?? new { },
                    memory_stats = c.Running
                        ? new { usage = c.MemoryBytes, limit = c.MemoryLimitBytes, stats = new Dictionary<string, long> { ["inactive_file"] = c.InactiveFileBytes } }
                        : null,
                    networks = new Dictionary<string, object> { ["eth0"] = new { rx_bytes = Bytes(c.NetworkRxBytesPerSec), tx_bytes = Bytes(c.NetworkTxBytesPerSec) } },
                    blkio_stats = new
                    {
                        io_service_bytes_recursive = new[]
                        {
                            new { major = 8, minor = 0, op = "read", value = Bytes(c.DiskReadBytesPerSec) },
                            new { major = 8, minor = 0, op = "write", value = Bytes(c.DiskWriteBytesPerSec) },
                        },
                    },
                };
                return (payload, cpu);
            }
        }
    }

    private sealed class EngineFile
    {
        public string? Version { get; set; }
        public string? ApiVersion { get; set; }
        public List<Container>? Containers { get; set; }
    }

    private sealed class Container
    {
        public string? Id { get; set; }
        public string Name { get; set; } = "";
        public string? Image { get; set; }
        public bool Running { get; set; }
        public int Pid { get; set; }
        public int ExitCode { get; set; }
        public Dictionary<string, string>? Labels { get; set; }
        public double CpuPercent { get; set; }
        public long MemoryBytes { get; set; }
        public long InactiveFileBytes { get; set; }
        public long MemoryLimitBytes { get; set; }
        public int Pids { get; set; }
        public double NetworkRxBytesPerSec { get; set; }
        public double NetworkTxBytesPerSec { get; set; }
        public double DiskReadBytesPerSec { get; set; }
        public double DiskWriteBytesPerSec { get; set; }
        public List<string>? Logs { get; set; }

        internal TimeSpan? RunningSince;
        internal TimeSpan RanFor;
        internal CancellationTokenSource StopSignal = new();
    }
}
