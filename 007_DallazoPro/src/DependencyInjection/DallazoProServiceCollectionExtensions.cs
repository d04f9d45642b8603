using Dallazo.Core.Abstractions;
using Dallazo.Pro.Detection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dallazo.Pro.DependencyInjection;

/// <summary>
/// Registers Pro-tier implementations, replacing the corresponding Core awareness/stub descriptors.
/// </summary>
public static class DallazoProServiceCollectionExtensions
{
    /// <summary>
    /// Registers Pro implementations for the detector, segmenter, and regression contracts.
    /// Subsequent framework or host DI registrations can still replace these descriptors.
    /// </summary>
    public static IServiceCollection AddDallazoPro(this IServiceCollection services)
    {
        // Returns the same collection so calls can be chained.
        ArgumentNullException.ThrowIfNull(services);

        // Replace removes the first registration of the same service type and adds this one, so an
        // earlier Core default is swapped out rather than duplicated, and a later host
        // registration still wins.
        services.Replace(ServiceDescriptor.Singleton<IAnomalyDetectorFactory, AnomalyOrchestratorFactory>());
        services.Replace(ServiceDescriptor.Singleton<ILaunchSegmenterFactory, LaunchSegmenterFactory>());
        services.Replace(ServiceDescriptor.Singleton<IRegressionAnalyzer, RegressionAnalyzer>());

        return services;
    }
}
