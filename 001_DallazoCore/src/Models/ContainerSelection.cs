namespace Dallazo.Core.Models;

/// <summary>Selected container identifier for the active session.</summary>
public sealed record ContainerSelection(string ContainerIdOrName);
