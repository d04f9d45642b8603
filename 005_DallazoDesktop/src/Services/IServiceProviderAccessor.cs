using System;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Holds the application's root <see cref="IServiceProvider"/> for factories resolved from the DI container.
/// </summary>
public interface IServiceProviderAccessor
{
    IServiceProvider Services { get; }
}

/// <summary>
/// Returns the same provider it was built with; it is never replaced.
/// </summary>
public sealed class ServiceProviderAccessor : IServiceProviderAccessor
{
    public ServiceProviderAccessor(IServiceProvider services) => Services = services;

    public IServiceProvider Services { get; }
}
