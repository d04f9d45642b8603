/*
 * Tool sources are Path, Xampp, Wamp, Laragon or Custom, with Path at zero.
 */
namespace Dallazo.Core.Models;

public enum ToolSource
{
    Path,
    Xampp,
    Wamp,
    Laragon,
    Custom,
}
