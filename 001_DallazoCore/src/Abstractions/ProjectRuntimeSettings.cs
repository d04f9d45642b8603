namespace Dallazo.Core.Abstractions;

public sealed record ProjectRuntimeSettings(int? CpuCores, long? MemoryBytes, bool AllowInternet);
