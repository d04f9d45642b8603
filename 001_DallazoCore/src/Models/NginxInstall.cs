namespace Dallazo.Core.Models;

/// <summary>
/// Version is required here, unlike DetectedTool where it is nullable.
/// </summary>
public sealed record NginxInstall(string Executable, string Prefix, string Version, ToolSource Source);
