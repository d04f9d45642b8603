/*
 * Connects the terminal to a shell session hosted by the Dallazo desktop over a named pipe. It
 * parses a single project reference, makes sure the desktop is running, and sends a
 * newline-terminated JSON shell request carrying the current window size. It then reads events
 * until the session starts or fails. After that it enters terminal raw mode and runs three loops
 * at once: stdin to pipe, server events to stdout, and window-size polling. The first loop to
 * finish cancels a shared linked token that stops the others, and a one-slot semaphore keeps the
 * two writing loops from interleaving their JSON lines.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dallazo.Core.Cli;
using Microsoft.Win32.SafeHandles;

namespace Dallazo.Cli.Commands;

/// <summary>
/// Runs `dallazo shell &lt;project-ref&gt;`. Returns 2 for bad arguments and 1 for startup or
/// connection failures. Otherwise it returns the shell's exit code.
/// </summary>
internal static class ShellCommand
{
  /// <summary>
  /// The window size is polled rather than signalled, so a change reaches the shell up to one
  /// interval (250 ms) after it happens.
  /// </summary>
  private static readonly TimeSpan ResizePollInterval = TimeSpan.FromMilliseconds(250);

  public static async Task<int> RunAsync(string[] args, CancellationToken ct)
  {
    if (!TryParseArgs(args, out var projectRef, out var parseError))
    {
      CliConsole.Error(parseError);
      return CliExit.UsageError;
    }

    // The pipe belongs to the desktop, so the desktop has to be running before the connect is
    // tried.
    if (!await DesktopBoot.EnsureRunningAsync(ct).ConfigureAwait(false)) return CliExit.Error;

    // Both values are cast to short so they can be compared directly with the values
    // PumpResizesAsync reads later.
    var initialCols = (short)SafeWindowWidth();
    var initialRows = (short)SafeWindowHeight();

    NamedPipeClientStream? pipe = null;
    try
    {
      // On Windows, CurrentUserOnly limits the connection to a pipe owned by the same user; on
      // other platforms no extra option bits are added.
      pipe = new NamedPipeClientStream(
        ".",
        CliProtocol.PipeName,
        PipeDirection.InOut,
        PipeOptions.Asynchronous |
        (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? PipeOptions.CurrentUserOnly : 0));

      // Only a timeout gets its own message. Cancellation through ct propagates to the caller, and
      // the finally block still disposes the pipe.
      try { await pipe.ConnectAsync((int)IpcClient.DefaultConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false); }
      catch (TimeoutException)
      {
        CliConsole.Error("could not connect to Dallazo desktop (timeout).");
        return CliExit.Error;
      }

      var request = new CliShellRequest(projectRef!, initialCols, initialRows);
      // Every outgoing message is one UTF-8 JSON line ending in \n, serialized through the
      // CliRequest type, as WriteMessageAsync also does.
      var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize<CliRequest>(request, CliProtocol.JsonOptions) + "\n");
      await pipe.WriteAsync(payload, ct).ConfigureAwait(false);
      await pipe.FlushAsync(ct).ConfigureAwait(false);

      // Linked to ct, so either outer cancellation or any pump ending can stop all three pumps.
      using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      var sessionCt = sessionCts.Token;
      // The stdin pump and the resize pump both write to the pipe; holding this gate keeps each
      // JSON line whole.
      using var outGate = new SemaphoreSlim(1, 1);

      // One reader serves both the startup loop and the output pump, because it may already have
      // buffered bytes of events that arrived after the started event.
      var reader = new ServerEventReader(pipe);

      int exitCode = 0;
      Exception? sessionError = null;
      bool shellReady = false;

      // Drive the server until the shell session is attached (or fails).
      while (!shellReady)
      {
        CliEvent? evt = await reader.ReadNextAsync(sessionCt).ConfigureAwait(false);
        if (evt is null)
        {
          CliConsole.Error("desktop closed the connection before the shell session started.");
          return CliExit.Error;
        }

        // Any other event type is skipped while waiting for the session to start.
        switch (evt)
        {
          case CliShellStartedEvent started:
            CliConsole.Status($"shell on '{started.ProjectName}' ({Shorten(started.SessionId)}) — {started.ShellExecutable}. Exit with `exit` or Ctrl+D.");
            shellReady = true;
            break;
          case CliErrorEvent err:
            CliConsole.Error(err.Message);
            return CliExit.Error;
          case CliDoneEvent:
            return CliExit.Error;
          default:
            break;
        }
      }

      // Interactive streaming proxying.
      using var raw = TerminalRawMode.Enter();
      // No pump throws on cancellation; each swallows OperationCanceledException and simply
      // returns.
      var stdinTask = PumpStdinToServerAsync(pipe, outGate, sessionCts, sessionCt);
      // The callback writes the captured exitCode local, which is read only after the WhenAll wait
      // below.
      var serverTask = PumpServerToStdoutAsync(reader, sessionCts, code => exitCode = code, sessionCt);
      var resizeTask = PumpResizesAsync(pipe, outGate, initialCols, initialRows, sessionCt);

      try
      {
        // Whichever pump finishes first ends the session; the remaining pumps are cancelled next.
        await Task.WhenAny(stdinTask, serverTask, resizeTask).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        sessionError = ex;
      }

      try { sessionCts.Cancel(); } catch { }
      try
      {
        // Gives the pumps up to two seconds to unwind. A timeout or pump fault is ignored here so
        // that it cannot hold up the exit.
        await Task.WhenAll(stdinTask, serverTask, resizeTask).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
      }
      catch { }

      if (sessionError is not null)
      {
        CliConsole.Error($"shell session ended with error: {sessionError.Message}");
        return CliExit.Error;
      }

      // This is 0 unless a CliSessionExitedEvent reported a code or the stream ended without one.
      return exitCode;
    }
    finally
    {
      if (pipe is not null)
        await pipe.DisposeAsync().ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Takes exactly one positional argument. For example, ["-x"] gives the unknown-flag error,
  /// ["a","b"] gives too many, and [] or ["  "] gives missing.
  /// </summary>
  private static bool TryParseArgs(string[] args, out string? projectRef, out string? error)
  {
    projectRef = null;
    error = null;
    foreach (var arg in args)
    {
      if (arg.StartsWith("-", StringComparison.Ordinal))
      {
        error = "unknown flag '" + arg + "'. Usage: dallazo shell <project-ref>";
        return false;
      }

      if (projectRef is null)
      {
        projectRef = arg;
        continue;
      }

      error = "too many arguments. Usage: dallazo shell <project-ref>";
      return false;
    }

    if (string.IsNullOrWhiteSpace(projectRef))
    {
      error = "missing <project-ref>. Usage: dallazo shell <project-ref>";
      return false;
    }

    return true;
  }

  private static async Task PumpStdinToServerAsync(
    NamedPipeClientStream pipe,
    SemaphoreSlim outGate,
    CancellationTokenSource sessionCts,
    CancellationToken ct)
  {
    try
    {
      // On Unix fd 0 is read directly: Console's stdin stream goes through .NET's line reader,
      // which holds keys back until Enter and echoes them.
      using var stdin = OperatingSystem.IsWindows()
        ? Console.OpenStandardInput()
        : new FileStream(new SafeFileHandle(0, ownsHandle: false), FileAccess.Read, bufferSize: 0);
      // Each read is forwarded as its own input message, so a paste longer than 1024 bytes is sent
      // in several messages.
      var buffer = new byte[1024];
      while (!ct.IsCancellationRequested)
      {
        int read;
        try
        {
          read = await stdin.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          return;
        }
        catch (IOException)
        {
          return;
        }

        // A zero-length read means stdin has ended, and that cancels the whole session, not only
        // this pump.
        if (read <= 0)
        {
          try { sessionCts.Cancel(); } catch { }
          return;
        }

        // Copies exactly the bytes read, because the buffer is reused by the next read.
        var slice = new byte[read];
        Buffer.BlockCopy(buffer, 0, slice, 0, read);
        var message = new CliShellInputMessage(slice);
        await WriteMessageAsync(pipe, outGate, message, ct).ConfigureAwait(false);
      }
    }
    catch (OperationCanceledException)
    {
    }
  }

  private static async Task PumpServerToStdoutAsync(
    ServerEventReader reader,
    CancellationTokenSource sessionCts,
    Action<int> setExitCode,
    CancellationToken ct)
  {
    try
    {
      using var stdout = Console.OpenStandardOutput();
      while (!ct.IsCancellationRequested)
      {
        // Uses the same reader as the startup loop, so events already buffered there are not lost.
        CliEvent? evt = await reader.ReadNextAsync(ct).ConfigureAwait(false);

        if (evt is null)
        {
          // The stream ended before any exit event: the desktop quit or the pipe broke.
          setExitCode(CliExit.Error);
          try { sessionCts.Cancel(); } catch { }
          return;
        }

        // Event types not listed here are ignored, and the loop keeps reading.
        switch (evt)
        {
          case CliShellOutputEvent output:
            // Output is written as raw bytes and flushed for each event, so partial lines such as
            // prompts show up at once.
            if (output.Data is { Length: > 0 })
            {
              await stdout.WriteAsync(output.Data.AsMemory(), ct).ConfigureAwait(false);
              await stdout.FlushAsync(ct).ConfigureAwait(false);
            }
            break;
          case CliSessionExitedEvent exited:
            // A started session that reports no exit code is treated as exit code 0.
            setExitCode(exited.ExitCode ?? 0);
            try { sessionCts.Cancel(); } catch { }
            return;
          case CliErrorEvent err:
            // Writes CR LF first so the error text starts on a fresh line after any shell output.
            await stdout.WriteAsync(Encoding.UTF8.GetBytes("\r\n"), ct).ConfigureAwait(false);
            CliConsole.Error(err.Message);
            try { sessionCts.Cancel(); } catch { }
            return;
          case CliDoneEvent:
            try { sessionCts.Cancel(); } catch { }
            return;
        }
      }
    }
    catch (OperationCanceledException)
    {
    }
  }

  private static async Task PumpResizesAsync(
    NamedPipeClientStream pipe,
    SemaphoreSlim outGate,
    short initialCols,
    short initialRows,
    CancellationToken ct)
  {
    // Starts from the size sent in the request, so only later changes produce resize messages.
    short lastCols = initialCols;
    short lastRows = initialRows;

    try
    {
      while (!ct.IsCancellationRequested)
      {
        try
        {
          await Task.Delay(ResizePollInterval, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
          return;
        }

        var cols = (short)SafeWindowWidth();
        var rows = (short)SafeWindowHeight();
        // For example, an unchanged 120x30 sends nothing, while a change to 100x30 sends exactly
        // one message.
        if (cols == lastCols && rows == lastRows) continue;

        lastCols = cols;
        lastRows = rows;
        await WriteMessageAsync(pipe, outGate, new CliShellResizeMessage(cols, rows), ct).ConfigureAwait(false);
      }
    }
    catch (OperationCanceledException)
    {
    }
  }

  /// <summary>
  /// Serialization happens outside the gate; only the write and the flush are held under it, so
  /// concurrent messages never interleave on the pipe.
  /// </summary>
  private static async Task WriteMessageAsync(
    NamedPipeClientStream pipe,
    SemaphoreSlim outGate,
    CliRequest message,
    CancellationToken ct)
  {
    var json = JsonSerializer.Serialize(message, CliProtocol.JsonOptions) + "\n";
    var bytes = Encoding.UTF8.GetBytes(json);

    await outGate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      await pipe.WriteAsync(bytes, ct).ConfigureAwait(false);
      await pipe.FlushAsync(ct).ConfigureAwait(false);
    }
    finally
    {
      outGate.Release();
    }
  }

  private static int SafeWindowWidth()
  {
    // Falls back to 120 columns when the width reads as 0 or cannot be read at all.
    try { return Console.WindowWidth > 0 ? Console.WindowWidth : 120; }
    catch { return 120; }
  }

  private static int SafeWindowHeight()
  {
    // Falls back to 30 rows when the height reads as 0 or cannot be read at all.
    try { return Console.WindowHeight > 0 ? Console.WindowHeight : 30; }
    catch { return 30; }
  }

  /// <summary>
  /// A 12-character id is cut to its first 8 characters; ids shorter than 8 are returned unchanged.
  /// </summary>
  private static string Shorten(string sessionId)
    => sessionId.Length < 8 ? sessionId : sessionId[..8];

  /// <summary>
  /// Reads <see cref="CliEvent"/> messages from the server one JSON line at a time.
  /// </summary>
  private sealed class ServerEventReader
  {
    private readonly Stream _stream;
    /// <summary>
    /// Reads arrive in chunks of up to 4096 bytes, and a line longer than one chunk builds up in
    /// _line across reads.
    /// </summary>
    private readonly byte[] _readBuffer = new byte[4096];
    /// <summary>
    /// Holds the bytes of the current line that have been read but not yet ended by \n.
    /// </summary>
    private readonly MemoryStream _line = new();
    // Kept between calls: one read can hold several events, returned one per call.
    private int _offset;
    /// <summary>
    /// _read is the count of valid bytes in _readBuffer, and _offset is the first byte not yet
    /// scanned.
    /// </summary>
    private int _read;

    public ServerEventReader(Stream stream)
    {
      _stream = stream;
    }

    public async Task<CliEvent?> ReadNextAsync(CancellationToken ct)
    {
      while (true)
      {
        // The buffer is refilled only once every byte from the previous read has been scanned.
        if (_offset >= _read)
        {
          try
          {
            _read = await _stream.ReadAsync(_readBuffer.AsMemory(), ct).ConfigureAwait(false);
          }
          catch (IOException)
          {
            // A broken pipe is reported as null, the same as a clean end of stream.
            return null;
          }
          _offset = 0;

          // At end of stream, any unterminated bytes left in _line are dropped.
          if (_read <= 0)
            return null;
        }

        while (_offset < _read)
        {
          // Searches only the part of the buffer not yet scanned.
          int nl = Array.IndexOf(_readBuffer, (byte)'\n', _offset, _read - _offset);
          if (nl < 0)
          {
            // No newline is left in this chunk, so the rest is kept in _line and the outer loop
            // reads again.
            _line.Write(_readBuffer, _offset, _read - _offset);
            _offset = _read;
            break;
          }

          _line.Write(_readBuffer, _offset, nl - _offset);
          // The line is decoded only once it is complete, so a multi-byte UTF-8 character split
          // across two reads still decodes correctly.
          var text = Encoding.UTF8.GetString(_line.ToArray());
          _line.SetLength(0);
          // The offset moves past the newline, so the next call resumes from the rest of this same
          // read.
          _offset = nl + 1;

          try
          {
            var evt = JsonSerializer.Deserialize<CliEvent>(text, CliProtocol.JsonOptions);
            // A line that deserializes to null, such as the JSON literal null, is skipped like a
            // malformed one.
            if (evt is not null)
              return evt;
          }
          catch (JsonException)
          {
            // Malformed lines are skipped.
          }
        }
      }
    }
  }
}
