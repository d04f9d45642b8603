using System;
using Avalonia.Markup.Xaml.Styling;

namespace CompiledAvaloniaXaml;

public partial class AppStyles
{
    private static readonly Uri IncludeBaseUri = new("avares://DallazoMonitor/");

    /// <summary>The styles views include by path (/Styles/AppStyles.axaml), for code-built views.</summary>
    public static object BuildStyles(IServiceProvider? serviceProvider)
        => new StyleInclude(IncludeBaseUri) { Source = new Uri("avares://DallazoMonitor/Styles/AppStyles.axaml") };

    /// <summary>The converters views include by path (/Styles/AppResources.axaml), for code-built views.</summary>
    public static object BuildResources(IServiceProvider? serviceProvider)
        => new ResourceInclude(IncludeBaseUri) { Source = new Uri("avares://DallazoMonitor/Styles/AppResources.axaml") };
}
