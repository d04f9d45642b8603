namespace Dallazo.Core.Abstractions;

/// <summary>
/// Observes the focused game's *actual presented* frame rate — the rate the game's GPU work ships
/// to the screen at — so the App Log can show a true "Actual FPS" reading alongside its existing
/// CPU sample rate. Distinct from <see cref="FramerateCapService"/>, which *limits* render FPS by
/// writing window-rect tricks.
/// <para>
/// Runtime-only observational side channel; never persisted. <see cref="CurrentFps"/> returns the
/// most recent hook-published FPS, or <see langword="null"/> when no hook is bound to a focused
/// target — callers MUST treat null as "not measured" rather than zero.
/// </para>
/// </summary>
public interface IFrameRateSampler
{
    /// <summary>
    /// Latest presented-FPS reading for the focused game, or <see langword="null"/> if no hook is
    /// bound/publishing. Updated by the hook from the game's own Present() cadence — backend-agnostic
    /// (D3D9/10/11/12, DXGI, GL swapbuffers, Vulkan present).
    /// </summary>
    double? CurrentFps { get; }
}
