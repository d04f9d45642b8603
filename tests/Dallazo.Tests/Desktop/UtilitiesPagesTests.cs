/*
 * Resolves the Utilities view models and services from the desktop container and checks three
 * things on this machine: a toolchain scan finds Git, the overlay controller opens and closes its
 * window from both the page's command and the CLI bridge, and the system information page
 * describes the host. OverlayVerbAsync sends a CLI overlay request through ICliBridge into an
 * in-memory stream and parses the first written line as an acknowledgement event.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Dallazo.Core.Cli;
using Dallazo.Core.Models;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The Utilities pages (overlay, Toolchains, System information), through the view models and services as the desktop's
/// container builds them (on a temporary database).
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class UtilitiesPagesTests : DesktopTestHost
{
    public UtilitiesPagesTests()
        : base("utilities")
    {
    }

    [Fact]
    public Task TheToolchainsPageListsAToolThisMachineHas() => HeadlessUi.RunAsync(async () =>
    {
        // The page's first scan starts when it is built; Rescan (disabled meanwhile) follows it.
        var page = _provider.GetRequiredService<ToolchainPageViewModel>();
        // Refresh is run only after the first scan has finished and scanning has stopped.
        await HeadlessUi.Until(() => page.HasScanned && !page.IsScanning);
        await page.RefreshCommand.ExecuteAsync(null);
        // Selecting a category narrows VisibleTools to that category, which the last assert checks
        // for every listed tool.
        page.SelectedCategory = ToolCategory.Tool;

        // The tests run git, so the machine has it.
        var git = Assert.Single(page.VisibleTools, t => t.Name == "Git");
        Assert.True(git.IsDetected);
        Assert.False(string.IsNullOrEmpty(git.Version));
        Assert.All(page.VisibleTools, t => Assert.Equal(ToolCategory.Tool, t.Category));
    });

    [Fact]
    public Task TheOverlayControllerShowsAndHidesItsWindow() => HeadlessUi.RunAsync(async () =>
    {
        GamingOverlayWindow? opened = null;
        // A class handler for the window-opened event captures the overlay window instance once it
        // opens.
        Window.WindowOpenedEvent.AddClassHandler<GamingOverlayWindow>((w, _) => opened = w);
        var overlay = _provider.GetRequiredService<GamingOverlayController>();
        var utilities = _provider.GetRequiredService<UtilitiesPageViewModel>();

        // The page's command is expected to open the window and activate the controller before
        // returning.
        utilities.ToggleGlobalMonitoringCommand.Execute(null);
        Assert.True(overlay.IsActive);
        Assert.True(utilities.IsGlobalMonitoringActive);
        Assert.NotNull(opened);
        Assert.True(opened.IsVisible);

        // `dallazo overlay` reaches the controller through the desktop's CliBridge, posted to the UI thread.
        Assert.Equal("overlay toggled", (await OverlayVerbAsync("toggle")).Message);
        // The CLI toggle is handled on the UI thread, so the test polls for the controller to go
        // inactive rather than asserting at once.
        await HeadlessUi.Until(() => !overlay.IsActive);
        Assert.False(opened.IsVisible);
        Assert.False(utilities.IsGlobalMonitoringActive);
        Assert.Equal("overlay is off", (await OverlayVerbAsync("status")).Message);
        // The controller is disposed by the test once it has been checked.
        overlay.Dispose();
    });

    private async Task<CliAckEvent> OverlayVerbAsync(string action)
    {
        using var stream = new MemoryStream();
        await using (var writer = new CliResponseWriter(stream))
            await _provider.GetRequiredService<ICliBridge>().HandleAsync(new CliOverlayRequest(action), writer, CancellationToken.None);
        // The bytes are decoded only after the writer's block has ended, and only the text before
        // the first newline, the first event, is parsed.
        var line = Encoding.UTF8.GetString(stream.ToArray()).Split('\n')[0];
        // Fails the test unless that first event deserializes as a CliAckEvent.
        return Assert.IsType<CliAckEvent>(JsonSerializer.Deserialize<CliEvent>(line, CliProtocol.JsonOptions));
    }

    [Fact]
    public Task TheSystemInformationPageDescribesThisMachine() => HeadlessUi.RunAsync(async () =>
    {
        var page = _provider.GetRequiredService<SystemInformationPageViewModel>();
        // The snapshot is gathered asynchronously, so the test waits for HasSnapshot.
        await HeadlessUi.Until(() => page.HasSnapshot);

        Assert.Null(page.ErrorMessage);
        Assert.Equal(Environment.MachineName, page.HostName);
        // The core text must end with the logical processor count followed by "threads".
        Assert.EndsWith($"{Environment.ProcessorCount} threads", page.CoresText);
        Assert.NotNull(page.MemoryText);
        Assert.NotEmpty(page.Disks);
    });
}
