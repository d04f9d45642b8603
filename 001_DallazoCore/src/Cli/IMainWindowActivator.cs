/*
 * Activates the main window through a single parameterless call.
 */
namespace Dallazo.Core.Cli;

public interface IMainWindowActivator
{
    void ActivateMainWindow();
}
