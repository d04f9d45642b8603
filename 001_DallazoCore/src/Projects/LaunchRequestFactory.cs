using System;
using System.Collections.Generic;

using Dallazo.Core.Models;

namespace Dallazo.Core.Projects;

/// <summary>
/// Builds <see cref="LaunchRequest"/> values from a <see cref="Project"/> + detected shell.
/// </summary>
/// <remarks>
/// The argv layout is shell-specific:
/// <list type="bullet">
/// <item><description>shells: <c>[&lt;flag&gt;, &lt;command&gt;]</c>, the flag omitted when the shell has none.</description></item>
/// <item><description>docker: <c>["attach", "&lt;container&gt;"]</c>, no shell flag.</description></item>
/// </list>
/// </remarks>
public static class LaunchRequestFactory
{
    /// <summary>
    /// Build a <see cref="LaunchRequest"/> for a non-container project.
    /// </summary>
    public static LaunchRequest FromProject(Project project, ShellInfo shell, LaunchSource source = LaunchSource.Gui)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(shell);

        // All three checks run before anything is built, so incomplete configuration throws
        // InvalidOperationException and never produces a partial request.
        if (string.IsNullOrWhiteSpace(project.LaunchCommand))
            throw new InvalidOperationException($"Project '{project.Name}' has no launch command configured.");
        if (string.IsNullOrWhiteSpace(project.Directory))
            throw new InvalidOperationException($"Project '{project.Name}' has no directory configured.");
        if (string.IsNullOrWhiteSpace(shell.Executable))
            throw new InvalidOperationException($"Shell '{shell.Kind}' is not available on this machine.");

        // Capacity 2 fits the largest layout, an optional shell flag plus the command, so the list
        // never grows.
        var arguments = new List<string>(capacity: 2);
        // The flag check uses IsNullOrEmpty, so a whitespace-only flag is still passed as an
        // argument.
        if (!string.IsNullOrEmpty(shell.CommandFlag))
        {
            arguments.Add(shell.CommandFlag);
        }
        // The command goes in as one argument, so the shell sees the whole string after its flag,
        // as in ["-c", "npm run dev"].
        arguments.Add(project.LaunchCommand);

        return new LaunchRequest(
            Executable: shell.Executable,
            Arguments: arguments,
            WorkingDirectory: project.Directory,
            EnvironmentOverrides: project.EnvironmentOverrides!,
            Throttling: project.Throttling,
            AppContainerRequired: false,
            AllowInternet: project.AllowInternet,
            Source: source);
    }

    /// <summary>
    /// Build a <see cref="LaunchRequest"/> for a container project. Uses
    /// <see cref="ContainerProfile.ContainerIdOrName"/> as the attach target.
    /// </summary>
    public static LaunchRequest FromContainerProject(Project project, LaunchSource source = LaunchSource.Gui)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A missing container throws rather than falling back to the shell path, since attach
        // needs a target.
        var container = project.Container ?? throw new InvalidOperationException(
            $"Project '{project.Name}' has no container configured.");

        // WorkingDirectory stays null because the attached process already runs inside the
        // container.
        return new LaunchRequest(
            Executable: "docker",
            Arguments: new[] { "attach", container.ContainerIdOrName },
            WorkingDirectory: null,
            EnvironmentOverrides: project.EnvironmentOverrides!,
            Throttling: project.Throttling,
            AppContainerRequired: false,
            AllowInternet: project.AllowInternet,
            Source: source,
            Container: new ContainerSelection(container.ContainerIdOrName));
    }

    /// <summary>
    /// Build a <see cref="LaunchRequest"/> directly from a <see cref="LaunchPlan"/>.
    /// </summary>
    public static LaunchRequest FromLaunchPlan(Project project, LaunchPlan plan, LaunchSource source = LaunchSource.Gui)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(plan);
        if (string.IsNullOrWhiteSpace(plan.Executable))
            throw new InvalidOperationException($"Launch plan for project '{project.Name}' has no executable.");
        if (string.IsNullOrWhiteSpace(plan.WorkingDirectory))
            throw new InvalidOperationException($"Launch plan for project '{project.Name}' has no working directory.");

        // Only the executable and working directory are checked, so plan.Arguments is passed
        // through exactly as given.
        return new LaunchRequest(
            Executable: plan.Executable,
            Arguments: plan.Arguments,
            WorkingDirectory: plan.WorkingDirectory,
            EnvironmentOverrides: project.EnvironmentOverrides!,
            Throttling: project.Throttling,
            AppContainerRequired: false,
            AllowInternet: project.AllowInternet,
            Source: source);
    }
}
