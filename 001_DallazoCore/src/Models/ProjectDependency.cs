namespace Dallazo.Core.Models;

/// <summary>
/// A service the project needs while it runs. Endpoint is host:port when known.
/// </summary>
public sealed record ProjectDependency(DependencyKind Kind, string Name, bool Required, string? Endpoint = null)
{
    public static ProjectDependency MySql(string name, bool required) => new(DependencyKind.MySql, name, required, "127.0.0.1:3306");

    public static ProjectDependency Redis(string name, bool required) => new(DependencyKind.Redis, name, required, "127.0.0.1:6379");

    public static ProjectDependency Elasticsearch(string name, bool required) => new(DependencyKind.Elasticsearch, name, required, "127.0.0.1:9200");
}
