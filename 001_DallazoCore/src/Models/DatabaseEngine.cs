/*
 * Unknown sits at zero, so an unset engine reads as Unknown.
 */
namespace Dallazo.Core.Models;

public enum DatabaseEngine
{
    Unknown,
    MySql,
    MariaDb,
}
