namespace Dallazo.Core.Updates;

public interface IUpdateChecker
{
    /// <summary>
    /// Null when there is no strictly newer release (or the check could not be made).
    /// </summary>
    Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken = default);
}
