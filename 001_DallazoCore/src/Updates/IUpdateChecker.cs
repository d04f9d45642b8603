namespace Dallazo.Core.Updates;

public interface IUpdateChecker
{
    /// <summary>
    /// The result type is non-nullable, so callers get an UpdateInfo on every completed check.
    /// </summary>
    Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken = default);
}
