using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One entry of the project settings' Git client picker.
/// </summary>
public sealed record GitClientOption(GitClient Value, string Title, string Description);
