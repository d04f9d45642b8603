/*
 * Shows, hides or toggles an overlay and reports whether it is active.
 */
namespace Dallazo.Core.Cli;

public interface IGlobalOverlayControl
{
    bool IsActive { get; }
    void Show();
    void Hide();
    void Toggle();
}
