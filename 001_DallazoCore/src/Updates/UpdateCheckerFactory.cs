using System.Net.Http;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Updates;

/// <summary>
/// Picks the update checker the settings ask for: <see cref="HttpUpdateChecker"/> on
/// <see cref="AppSettings.UpdateManifestUrl"/> when <see cref="AppSettings.AutoUpdateCheckEnabled"/>
/// is on, <see cref="NoopUpdateChecker"/> when it is off.
/// </summary>
public static class UpdateCheckerFactory
{
    public static IUpdateChecker Create(
        AppSettings settings,
        HttpClient http,
        ILoggerFactory loggerFactory,
        string runningVersion) =>
        settings.AutoUpdateCheckEnabled
            ? new HttpUpdateChecker(http, loggerFactory.CreateLogger<HttpUpdateChecker>(), settings.UpdateManifestUrl, runningVersion)
            : new NoopUpdateChecker();
}
