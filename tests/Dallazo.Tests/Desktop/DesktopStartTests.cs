using Avalonia.Controls.ApplicationLifetimes;
using Dallazo.Core.Bridge;
using Dallazo.Core.Cli;
using Dallazo.Core.Models;
using Dallazo.Core.Storage;
using Dallazo.Desktop;
using Dallazo.Desktop.ViewModels;
using Dallazo.Tests.Cli;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The desktop's start as <c>dallazo</c> makes it (<c>--tray</c>): the program's own App, with its
/// own container on the run's data folder, on the headless UI thread, answering on a private pipe.
/// </summary>
[Collection(CliPipeCollection.Name)]
public sealed class DesktopStartTests
{
    [Fact]
    public Task TheTrayStartAnswersTheCliAndOpensNoWindow() => HeadlessUi.RunAsync(async () =>
    {
        CliProtocol.PipeName = CliPipeCollection.PrivatePipeName();
        // No request leaves the machine: the automatic update check is off in the stored settings.
        await new SqliteSettingsStore(new SqliteDatabase(DallazoSharedPaths.DatabaseFile))
            .SaveAsync(AppSettings.Default with { AutoUpdateCheckEnabled = false });
        using var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var app = new App { ApplicationLifetime = lifetime };
        App.StartHidden = true;
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        await using var services = app.Services!;

        var events = new List<CliEvent>();
        await foreach (var ev in IpcClient.StreamAsync(new CliPingRequest(), ct: new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token))
            events.Add(ev);

        Assert.Equal(new CliAckEvent("pong"), events[0]);
        Assert.Null(lifetime.MainWindow);
        var shell = services.GetRequiredService<MainWindowViewModel>();
        Assert.DoesNotContain(lifetime.Windows, w => w.DataContext == shell);
    });
}
