using Dallazo.Core.Models;
using Dallazo.Core.WebServers;

namespace Dallazo.Core.Abstractions;

/// <summary>
/// Platform paths and install hints for the web-server templates.
/// </summary>
public interface IWebServerPlatform
{
    string ApacheInstallHint { get; }

    string PhpInstallHint { get; }

    ApacheIntegrationResult ResolveApacheIntegration(ApacheInstall apache, PhpInstall php);
}
