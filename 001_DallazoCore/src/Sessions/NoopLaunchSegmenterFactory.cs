using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Core default: launch segmentation is a Pro feature, registered by AddDallazoPro. This segmenter
/// never ends the launch phase and has no result.
/// </summary>
public sealed class NoopLaunchSegmenterFactory : ILaunchSegmenterFactory
{
    public ILaunchSegmenter CreateForSession(Guid sessionId, LaunchRequest request, WebServerProfile? webServer, DateTimeOffset startedAt) =>
        new Segmenter();

    private sealed class Segmenter : ILaunchSegmenter
    {
        public bool LaunchPhaseEnded => false;

        public LaunchAnalysis? Result => null;

        public void Observe(ResourceSnapshot snapshot)
        {
        }

        public void ObserveLog(string line, DateTimeOffset timestamp)
        {
        }

        public void Complete()
        {
        }
    }
}
