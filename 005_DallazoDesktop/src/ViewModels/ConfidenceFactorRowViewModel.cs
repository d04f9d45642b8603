using System.Globalization;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One row of the confidence breakdown (<see cref="ConfidenceFactor"/>): its label, its score as a
/// bar and a percentage, coloured with the score bands of the confidence banner (0.75 and above
/// success, 0.60 and above warning, lower error), and the factor's context.
/// </summary>
public sealed class ConfidenceFactorRowViewModel
{
    public ConfidenceFactorRowViewModel(ConfidenceFactor factor)
    {
        Factor = factor;
    }

    public ConfidenceFactor Factor { get; }
    public string Label => Loc.Get(Factor.DescriptionKey);
    public double Score => Factor.Score;
    public string ScoreLabel => string.Format(CultureInfo.InvariantCulture, "{0:0}%", Factor.Score * 100.0);
    public string Context => Factor.Context ?? string.Empty;
    public bool HasContext => !string.IsNullOrEmpty(Factor.Context);

    public string BrushKey => Factor.Score switch
    {
        >= 0.75 => "SuccessBrush",
        >= 0.60 => "WarningBrush",
        _ => "ErrorBrush",
    };
}
