/*
 * Handles one CLI request by writing to the given response writer.
 */
namespace Dallazo.Core.Cli;

public interface ICliBridge
{
    Task HandleAsync(
        CliRequest request,
        CliResponseWriter writer,
        CancellationToken ct);
}
