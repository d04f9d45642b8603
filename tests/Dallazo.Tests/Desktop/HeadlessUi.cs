using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// One headless Avalonia UI thread for the desktop tests that need one (windows, posts to the UI
/// thread). Each test runs its body through <see cref="RunAsync"/>.
/// </summary>
internal static class HeadlessUi
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessUi)));

    /// <summary>The application carries the English strings, as the program's does by default.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .AfterSetup(b => b.Instance!.Resources.MergedDictionaries.Add(
            new ResourceInclude(new Uri("avares://DallazoMonitor/")) { Source = new Uri("avares://DallazoMonitor/Strings/Strings.en.axaml") }));

    /// <summary>
    /// Runs <paramref name="body"/> on the UI thread to its end. (A bare Func&lt;Task&gt; would pick the
    /// Dispatch&lt;TResult&gt;(Func&lt;TResult&gt;) overload and finish at the body's first await.)
    /// </summary>
    public static Task RunAsync(Func<Task> body)
        => Session.Value.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    /// <summary>Waits (up to 10 s) for <paramref name="condition"/>, letting the UI thread run meanwhile.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.True(condition());
    }
}

/// <summary>
/// The desktop tests share one headless UI thread, whose application and dispatcher each test's
/// <see cref="HeadlessUi.RunAsync"/> replaces, so they run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class DesktopCollection
{
    public const string Name = "Desktop";
}
