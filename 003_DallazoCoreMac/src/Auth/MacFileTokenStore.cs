using System.Runtime.Versioning;
using System.Text.Json;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Auth;

/// <summary>
/// macOS token store: JSON persisted under
/// <c>~/Library/Application Support/Dallazo/auth.json</c>, dir 0700 / file 0600
/// best-effort. Saving throws <see cref="IOException"/> if the data dir
/// doesn't exist and can't be created.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacFileTokenStore : ITokenStore, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Compact JSON: nothing reads this file by hand.
        WriteIndented = false,
        IncludeFields = false,
    };

    private readonly string _filePath;
    private readonly ILogger<MacFileTokenStore> _logger;
    private bool _disposed;

    public MacFileTokenStore(ILogger<MacFileTokenStore> logger)
        : this(logger, DefaultFilePath())
    { }

    // Single-writer guard for Save/Load/Clear: a UI-triggered save and the
    // background refresh path can otherwise race over the file's contents.
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Internal overload lets a different file path be supplied instead of the default.
    /// </summary>
    internal MacFileTokenStore(ILogger<MacFileTokenStore> logger, string filePath)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    private static string DefaultFilePath()
    {
        // On macOS .NET maps LocalApplicationData to ~/Library/Application Support.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dallazo");
        return Path.Combine(dir, "auth.json");
    }

    /// <summary>
    /// Atomic write: serialize to a temp file in the SAME directory (so the
    /// subsequent <see cref="File.Move(string,string,bool)"/> rename is
    /// guaranteed not to cross a filesystem boundary), then Move with
    /// overwrite. Readers following the canonical <c>auth.json</c> path
    /// always observe either the prior complete file or the new complete
    /// file — never a half-written JSON blob, even if the writer crashes.
    /// </summary>
    public async Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // The wait is cancellable; on cancellation the lock is never taken, so the finally's
        // Release is not reached.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(tokens, JsonOptions);

            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
                // Directory mode is 0700; it also needs execute, or the owner couldn't traverse
                // it.
                TryChmod(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            // A fixed temp name is safe to reuse only because _lock serializes writers in this
            // process.
            var tempPath = _filePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, plaintext, cancellationToken).ConfigureAwait(false);
            // Permissions are narrowed before the rename, so auth.json is never visible with the
            // default mode.
            TryChmod(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Overwrite true replaces the existing file in one rename.
            File.Move(tempPath, _filePath, true);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing file is the normal signed-out state, not an error.
            if (!File.Exists(_filePath))
            {
                return null;    // no file = no tokens
            }

            byte[] raw;
            try
            {
                raw = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Failed to read auth token file");
                return null;    // unreadable file — treat like absence
            }

            try
            {
                // JSON "null" also deserializes to null here, which reads the same as no tokens.
                return JsonSerializer.Deserialize<StoredTokens>(raw, JsonOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Failed to deserialize auth tokens; treating as missing");
                return null;    // corrupt file — treat like absence
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    // Only IOException is caught; other failures such as access denied propagate
                    // to the caller.
                    File.Delete(_filePath);
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "Failed to delete auth token file");
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Best-effort chmod via <see cref="File.SetUnixFileMode(string, UnixFileMode)"/>. Failures
    /// are logged at warning, not swallowed: a silently-dropped chmod means
    /// the token file may be readable by other users on a multi-user Mac,
    /// which the operator should see in the log.
    /// </summary>
    private void TryChmod(string path, UnixFileMode mode)
    {
        try
        {
            // Failures here never abort the save; contents are written either way.
            File.SetUnixFileMode(path, mode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to set permissions on auth token path {Path} to {Mode}. File contents are intact but may be readable by other users on this machine. Fix manually with: chmod 600 \"~/Library/Application Support/Dallazo/auth.json\"",
                path, mode);
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops; calling the store after disposal fails on the
        // disposed semaphore.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _lock.Dispose();
    }
}
