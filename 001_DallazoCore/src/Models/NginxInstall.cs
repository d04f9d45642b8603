namespace Dallazo.Core.Models;

/// <summary>
/// Version is required here, unlike DetectedTool where it is nullable. ConfDirectory is the folder of
/// the install's own nginx.conf, which holds mime.types and fastcgi_params.
/// </summary>
public sealed record NginxInstall(string Executable, string Prefix, string Version, ToolSource Source, string ConfDirectory);
