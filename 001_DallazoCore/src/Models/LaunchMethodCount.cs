namespace Dallazo.Core.Models;

public sealed record LaunchMethodCount(LaunchDetectionMethod Method, int Count);
