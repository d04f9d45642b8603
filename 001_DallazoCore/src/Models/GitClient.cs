/*
 * Git client choice, with Default at zero as the unset value.
 */
namespace Dallazo.Core.Models;

public enum GitClient
{
    Default,
    GitHubDesktop,
}
