/*
 * Allocates a free port, with preferredStart defaulting to 8000, and tests a single port.
 */
namespace Dallazo.Core.Abstractions;

public interface IPortAllocator
{
    int AllocateFree(int preferredStart = 8000);

    bool IsPortFree(int port);
}
