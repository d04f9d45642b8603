namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One entry of the project settings' CPU core picker; a null <see cref="Cores"/> leaves the
/// system default.
/// </summary>
public sealed record CpuCoreOption(int? Cores, string Label);
