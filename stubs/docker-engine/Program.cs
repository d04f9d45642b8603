// Stand-in for the Docker Engine (stubs/docker-engine): see StandInEngine.cs.
// Usage: DockerEngineStandIn <containers.json> <socket path>
using Dallazo.Stubs.DockerEngine;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: DockerEngineStandIn <containers.json> <socket path>");
    return 2;
}

var app = StandInEngine.Create(args[0], args[1]);
await app.StartAsync();
Console.WriteLine($"Docker Engine stand-in listening; export DOCKER_HOST=unix://{Path.GetFullPath(args[1])}");
await app.WaitForShutdownAsync();
return 0;
