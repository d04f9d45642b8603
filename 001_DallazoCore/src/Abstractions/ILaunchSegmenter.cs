/*
 * A factory creates one segmenter per session from its id, request, optional web server profile
 * and start time; the segmenter is fed resource snapshots and timestamped log lines, Complete is
 * called, and Result is nullable.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ILaunchSegmenter
{
    bool LaunchPhaseEnded { get; }

    LaunchAnalysis? Result { get; }

    void Observe(ResourceSnapshot snapshot);

    void ObserveLog(string line, DateTimeOffset timestamp);

    void Complete();
}

public interface ILaunchSegmenterFactory
{
    ILaunchSegmenter CreateForSession(
        Guid sessionId,
        LaunchRequest request,
        WebServerProfile? webServer,
        DateTimeOffset startedAt);
}
