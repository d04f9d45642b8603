/*
 * Describes a platform by name and flags which throttling and terminal features it supports.
 */
namespace Dallazo.Core.Abstractions;

public interface IPlatformBackend
{
    string Name { get; }

    bool SupportsCpuThrottling { get; }

    bool SupportsMemoryThrottling { get; }

    bool SupportsEmbeddedTerminal { get; }
}
