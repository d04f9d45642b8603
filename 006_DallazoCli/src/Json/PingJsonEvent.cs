/*
 * A CLI JSON event carrying a ping reply and the desktop's running state.
 */
namespace Dallazo.Cli.Json;

public sealed record PingJsonEvent(string Message, bool DesktopRunning) : CliJsonEvent;
