/*
 * Persists StoredTokens as compact JSON in one file, with save, load and clear each holding a
 * single semaphore so they never interleave on the same instance. Save writes a sibling ".tmp"
 * file, sets its mode, then moves it over the target. Load and clear treat a missing file, or a
 * read or delete IOException, as absence and log a warning instead of throwing; load does the same
 * for unparsable JSON. The path comes from XDG_CONFIG_HOME or HOME unless the internal constructor
 * supplies one.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dallazo.Core.Linux.Auth;

/// <summary>
/// Plain-file token store at <c>$XDG_CONFIG_HOME/dallazo/auth.json</c> with mode
/// 0600. No keychain dependency on Linux — file-mode protects against other
/// accounts on the box, full-disk encryption (or container isolation) protects
/// against everything else.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxFileTokenStore : ITokenStore, System.IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        IncludeFields = false
    };

    private readonly string _filePath;
    private readonly ILogger<LinuxFileTokenStore> _logger;
    /// <summary>
    /// Serializes operations within this instance only; two instances on the same path do not
    /// coordinate through it.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _lock = new(1, 1);
    private bool _disposed;

    public LinuxFileTokenStore(ILogger<LinuxFileTokenStore> logger)
        : this(logger, DefaultFilePath())
    {
    }

    internal LinuxFileTokenStore(ILogger<LinuxFileTokenStore> logger, string filePath)
    {
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        _filePath = filePath ?? throw new System.ArgumentNullException(nameof(filePath));
    }

    private static string DefaultFilePath()
    {
        var xdg = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // An empty XDG_CONFIG_HOME counts as unset; with HOME=/home/a the path becomes
        // /home/a/.config/dallazo/auth.json.
        if (string.IsNullOrEmpty(xdg))
            xdg = Path.Combine(System.Environment.GetEnvironmentVariable("HOME")
                                 ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                               ".config");
        return Path.Combine(xdg, "dallazo", "auth.json");
    }

    public async Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(tokens);
        // If the wait is cancelled it throws before the try, so Release is not called for a lock
        // that was never taken.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(tokens, JsonOptions);
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
                // Owner-only 0700 on the directory keeps other accounts from reaching the file
                // even if the file's own chmod fails.
                TryChmod(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // The temp file sits in the same directory, so the move is a rename and readers see
            // either the old file or the complete new one, never a partial write.
            var tempPath = _filePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, json, cancellationToken).ConfigureAwait(false);
            // Mode 0600 is set before the move, so the final file carries it.
            TryChmod(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(tempPath, _filePath, overwrite: true);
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
            if (!File.Exists(_filePath)) return null;
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Failed to read auth token file");
                return null;
            }
            try
            {
                // A file holding the JSON literal null also yields null, the same as a missing
                // file.
                return JsonSerializer.Deserialize<StoredTokens>(bytes, JsonOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Failed to deserialize auth tokens; treating as missing");
                return null;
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
            if (!File.Exists(_filePath)) return;
            try
            {
                File.Delete(_filePath);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Failed to delete auth token file");
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private static void TryChmod(string path, UnixFileMode mode)
    {
        // Swallows every failure, including filesystems that do not support Unix modes.
        try { File.SetUnixFileMode(path, mode); }
        catch { /* best-effort; parent dir mode is the stronger guard */ }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        _lock.Dispose();
    }
}
