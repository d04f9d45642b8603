/*
 * A plugin reports a name and a version, initialises with a context and shuts down asynchronously.
 */
namespace Dallazo.Core.Plugins;

public interface IPlugin
{
    string Name { get; }

    string Version { get; }

    Task InitializeAsync(PluginContext context, CancellationToken cancellationToken = default);

    Task ShutdownAsync(CancellationToken cancellationToken = default);
}
