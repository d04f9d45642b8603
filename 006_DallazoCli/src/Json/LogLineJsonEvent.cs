// LogLineJsonEvent.cs
// Dallazo.Cli.Json

namespace Dallazo.Cli.Json
{
    /// <summary>
    /// Immutable CLI JSON event pairing a stream name with one log line, compared by value.
    /// </summary>
    public sealed record LogLineJsonEvent(string Stream, string Line) : CliJsonEvent;
}
