/*
 * Maps a project to its list of port reservations.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IPortReservationAnalyzer
{
    IReadOnlyList<PortReservation> Analyze(Models.Project project);
}
