/*
 * Output streams plus a System stream; StdOut is the default value.
 */
namespace Dallazo.Core.Models;

public enum LogStream
{
    StdOut,
    StdErr,
    System,
}
