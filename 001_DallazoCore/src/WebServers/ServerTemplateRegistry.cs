/*
 * Indexes the given server templates by kind, so callers can resolve one, test whether a kind has
 * one, or list them all. The constructor reads the input once; a second template for the same kind
 * stops construction with an exception naming both types.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.WebServers;

public sealed class ServerTemplateRegistry : IServerTemplateRegistry
{
    private readonly IReadOnlyDictionary<WebServerKind, IServerTemplate> _byKind;

    public ServerTemplateRegistry(IEnumerable<IServerTemplate> templates)
    {
        ArgumentNullException.ThrowIfNull(templates);

        // Enumerating once into an array means a lazy sequence is read a single time and All keeps
        // registration order.
        var all = templates.ToArray();
        var dict = new Dictionary<WebServerKind, IServerTemplate>(all.Length);
        foreach (var template in all)
        {
            if (!dict.TryAdd(template.Kind, template))
            {
                throw new InvalidOperationException(
                    $"Two IServerTemplate implementations are registered for {template.Kind}: " +
                    $"{dict[template.Kind].GetType().Name} and {template.GetType().Name}.");
            }
        }
        _byKind = dict;
        All = all;
    }

    public IReadOnlyList<IServerTemplate> All { get; }

    public IServerTemplate Resolve(WebServerKind kind)
    {
        if (_byKind.TryGetValue(kind, out var template))
            return template;

        // Unknown kinds throw instead of returning null; IsRegistered lets callers check first
        // without catching.
        throw new InvalidOperationException($"No IServerTemplate is registered for WebServerKind.{kind}.");
    }

    public bool IsRegistered(WebServerKind kind) => _byKind.ContainsKey(kind);
}
