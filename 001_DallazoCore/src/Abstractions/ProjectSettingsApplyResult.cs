using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public sealed record ProjectSettingsApplyResult(Project Project, ResourceControlResult? LiveResult);
