using Dallazo.Core.Cli;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.Services;

/// <summary>
/// The global overlay's place in the container until <see cref="IGlobalOverlayControl"/>'s real
/// owner, GamingOverlayController, builds (its window and view model come with the Utilities page,
/// issue 14, which replaces this registration and deletes this file). There is no overlay to show:
/// it is never active, and asking for it logs that.
/// </summary>
public sealed class OverlayNotAvailable(ILogger<OverlayNotAvailable> logger) : IGlobalOverlayControl
{
    public bool IsActive => false;

    public void Show() => logger.LogWarning("The global overlay is not in this build yet");

    public void Hide() { }

    public void Toggle() => Show();
}
