/*
 * Immutable value type pairing a timestamp and a stream with one piece of text.
 */
namespace Dallazo.Core.Models;

public readonly record struct LogEntry(DateTimeOffset Timestamp, LogStream Stream, string Text);
