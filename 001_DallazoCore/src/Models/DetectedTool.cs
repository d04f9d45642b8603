/*
 * Describes a found tool executable with its kind, its source and a version that may be missing.
 */
namespace Dallazo.Core.Models;

public sealed record DetectedTool(ToolKind Kind, string Executable, string? Version, ToolSource Source);
