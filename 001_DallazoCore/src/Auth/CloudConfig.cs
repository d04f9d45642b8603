namespace Dallazo.Core.Auth;

/// <summary>
/// Where the sign-in / licence service lives. <see cref="BaseUrl"/> is read from the
/// <c>DALLAZO_CLOUD_URL</c> environment variable on each use, so a run can point it at a local
/// server (see stubs/signin-server); without the variable it is the product's service. While the
/// variable is set, no tier is taken from that server (<see cref="IsOverridden"/>).
/// </summary>
public static class CloudConfig
{
    public const string BaseUrlVariable = "DALLAZO_CLOUD_URL";

    private const string DefaultBaseUrl = "https://cloud.example";

    /// <summary>True while the variable points the app at another server.</summary>
    public static bool IsOverridden => Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 };

    /// <summary>Base URL without a trailing slash; endpoint paths are appended to it.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url
            ? url.TrimEnd('/')
            : DefaultBaseUrl;
}
