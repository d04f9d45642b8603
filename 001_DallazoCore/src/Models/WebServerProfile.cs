/*
 * Describes how a site is served: the server kind plus an optional port and document root, which
 * stay null when not given.
 */
namespace Dallazo.Core.Models;

public sealed record WebServerProfile(
    WebServerKind Kind,
    int? PreferredPort = null,
    string? DocumentRootRelative = null)
{
    /// <summary>
    /// Each factory below sets only the kind and passes the port and document root through
    /// unchanged.
    /// </summary>
    public static WebServerProfile PhpBuiltIn(int? port = null, string? documentRoot = null) =>
        new(WebServerKind.PhpBuiltIn, port, documentRoot);

    public static WebServerProfile ApacheStandalone(int? port = null, string? documentRoot = null) =>
        new(WebServerKind.ApacheStandalone, port, documentRoot);

    public static WebServerProfile NginxFpm(int? port = null, string? documentRoot = null) =>
        new(WebServerKind.NginxFpm, port, documentRoot);
}
