/*
 * Scans a directory for DLLs, instantiates each concrete IPlugin type found, initializes it with
 * the shared context, and records it with its load context. LoadFromAsync fills the loaded list
 * and UnloadAllAsync drains it, so a plugin is only shut down and unloaded if it was first loaded
 * here.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Plugins;

/// <summary>
/// Loads first-party plugin assemblies (one per plugin DLL) from a directory. Each plugin gets its
/// own <see cref="AssemblyLoadContext"/> so it can be unloaded cleanly without affecting others.
/// </summary>
public sealed class PluginLoader
{
    private readonly ILogger<PluginLoader> _logger;
    private readonly List<LoadedPlugin> _loaded = new();

    public PluginLoader(ILogger<PluginLoader> logger) => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Returns a new array on each call, so callers get a snapshot that later loads or unloads do
    /// not change.
    /// </summary>
    public IReadOnlyList<IPlugin> Plugins => _loaded.Select(l => l.Instance).ToArray();

    public async Task LoadFromAsync(string directory, PluginContext context, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directory))
        {
            _logger.LogDebug("Plugin directory {Dir} not present, skipping.", directory);
            return;
        }

        foreach (var dll in Directory.EnumerateFiles(directory, "*.dll"))
        {
            try
            {
                // Collectible so that Context.Unload in UnloadAllAsync can release it. All plugin
                // types from one DLL share this context.
                var alc = new AssemblyLoadContext(Path.GetFileNameWithoutExtension(dll), isCollectible: true);
                var asm = alc.LoadFromAssemblyPath(dll);
                foreach (var t in asm.GetTypes())
                {
                    if (!typeof(IPlugin).IsAssignableFrom(t) || t.IsAbstract) continue;
                    // CreateInstance throws if there is no public parameterless constructor. The
                    // catch below then skips the rest of this DLL.
                    if (Activator.CreateInstance(t) is not IPlugin inst) continue;
                    await inst.InitializeAsync(context, cancellationToken).ConfigureAwait(false);
                    // Added only after InitializeAsync returns, so a plugin whose initialization
                    // throws is never tracked or shut down.
                    _loaded.Add(new LoadedPlugin(alc, inst));
                    _logger.LogInformation("Loaded plugin {Plugin} v{Version}", inst.Name, inst.Version);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load plugin from {Dll}", dll);
            }
        }
    }

    public async Task UnloadAllAsync(CancellationToken cancellationToken = default)
    {
        foreach (var p in _loaded)
        {
            try { await p.Instance.ShutdownAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Plugin {Plugin} shutdown threw", p.Instance.Name); }
            // Runs even when ShutdownAsync threw, because that exception is caught and logged
            // above.
            p.Context.Unload();
        }
        _loaded.Clear();
    }

    private sealed record LoadedPlugin(AssemblyLoadContext Context, IPlugin Instance);
}
