/*
 * Explicit codes for how an update download ended; zero is Succeeded.
 */
using System.Security.Cryptography;

namespace Dallazo.Core.Updates;

public enum UpdateDownloadStatus
{
    Succeeded = 0,
    InvalidUrl = 1,
    NetworkError = 2,
    HashMismatch = 3,
    Canceled = 4,
    IoError = 5
}
