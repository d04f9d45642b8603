namespace Dallazo.Desktop.Services;

/// <summary>
/// Result of a confirmation that carries an extra option: whether the user confirmed and whether
/// the option was enabled.
/// </summary>
public sealed record ConfirmWithOptionResult(bool Confirmed, bool OptionEnabled);
