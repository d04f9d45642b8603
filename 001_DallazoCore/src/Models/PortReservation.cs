namespace Dallazo.Core.Models;

/// <summary>A port together with why it's reserved.</summary>
public sealed record PortReservation(int Port, PortSource Source, string Description);
