namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// Which hardware card of the Monitor page is expanded; <see cref="None"/> is the default layout.
/// Parsed, ignoring case, from the command parameter of <c>ExpandHardwareCard</c>.
/// </summary>
public enum HardwareCard
{
    None,
    Cpu,
    Memory,
    Disk,
    Processes,
    Output,
}
