/*
 * Session lifecycle states; Pending is zero and so the default.
 */
namespace Dallazo.Core.Models;

public enum SessionState
{
    Pending,
    Running,
    Exited,
    Faulted
}
