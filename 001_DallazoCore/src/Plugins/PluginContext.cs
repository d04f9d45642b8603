namespace Dallazo.Core.Plugins;

/// <summary>
/// What a plugin receives: the shared service provider and its data directory.
/// </summary>
public sealed record PluginContext(IServiceProvider Services, string DataDirectory);
