namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Which card of the Monitor page's Network tab is expanded; <see cref="None"/> shows both.
/// Parsed, ignoring case, from the command parameter of <c>ExpandNetworkCard</c>.
/// </summary>
public enum NetworkCard
{
    None,
    Throughput,
    Connections,
}
