/*
 * Port origins: a web server profile, a launch command or a dependency.
 */
namespace Dallazo.Core.Models;

public enum PortSource
{
    WebServerProfile,
    LaunchCommand,
    Dependency,
}
