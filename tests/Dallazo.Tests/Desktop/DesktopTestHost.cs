using Dallazo.Core.Sessions;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The program's service container (AddDallazoApp) on a database in a temporary folder, for a
/// test class. Disposing stops what the test left running and removes the folder.
/// </summary>
public abstract class DesktopTestHost : IAsyncDisposable
{
    protected readonly string _dir;
    protected readonly ServiceProvider _provider;

    protected DesktopTestHost(string name, Action<IServiceCollection>? configure = null)
    {
        _dir = Directory.CreateTempSubdirectory($"dallazo-{name}-").FullName;
        var services = new ServiceCollection().AddDallazoApp();
        services.AddSingleton(new SqliteDatabase(Path.Combine(_dir, "dallazo.db")));
        configure?.Invoke(services);
        _provider = services.BuildServiceProvider();
    }

    public async ValueTask DisposeAsync()
    {
        var sessions = _provider.GetRequiredService<SessionManager>();
        foreach (var session in sessions.ActiveSessions.ToList()) await sessions.StopAsync(session.Id);
        await _provider.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
