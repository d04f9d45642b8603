namespace Dallazo.Core.Models;

/// <summary>Profile for a container (id or name).</summary>
public sealed record ContainerProfile(string ContainerIdOrName);
