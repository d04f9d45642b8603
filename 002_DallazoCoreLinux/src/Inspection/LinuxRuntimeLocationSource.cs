/*
 * Supplies Linux lookup data for locating language runtimes: the executable names to search for, a
 * case-sensitive path comparer, and a list of fixed and per-user candidate paths, each tagged with
 * a source label. Candidate lists are rebuilt on every call from HOME, JAVA_HOME and the
 * directories found under version-manager roots.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Inspection;
using Dallazo.Core.Models;

namespace Dallazo.Core.Linux.Inspection;

/// <summary>
/// Linux candidate paths for the language runtimes. Names are the POSIX
/// executable names, without extensions.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxRuntimeLocationSource : IRuntimeLocationSource
{
    /// <summary>
    /// Ordinal comparison because Linux paths are case-sensitive: /usr/bin/Python and
    /// /usr/bin/python are different files.
    /// </summary>
    public StringComparer PathComparer => StringComparer.Ordinal;

    /// <summary>
    /// Python yields python3 ahead of python; any kind not listed maps to an empty array.
    /// </summary>
    public IReadOnlyList<string> ExecutableNames(RuntimeKind kind) => kind switch
    {
        RuntimeKind.Php => new[] { "php" },
        RuntimeKind.Python => new[] { "python3", "python" },
        RuntimeKind.Node => new[] { "node" },
        RuntimeKind.DotNet => new[] { "dotnet" },
        RuntimeKind.Ruby => new[] { "ruby" },
        RuntimeKind.Java => new[] { "java" },
        _ => System.Array.Empty<string>(),
    };

    public IEnumerable<RuntimeCandidate> WellKnownCandidates(RuntimeKind kind)
    {
        // With HOME unset, home is empty and Path.Combine returns relative roots such as
        // .pyenv/versions.
        string home = System.Environment.GetEnvironmentVariable("HOME") ?? string.Empty;
        var candidates = new List<RuntimeCandidate>();
        switch (kind)
        {
            case RuntimeKind.Php:
                candidates.Add(new("/usr/bin/php", "System"));
                candidates.Add(new("/usr/local/bin/php", "System"));
                break;
            case RuntimeKind.Python:
                candidates.Add(new("/usr/bin/python3", "System"));
                candidates.Add(new("/usr/local/bin/python3", "System"));
                // Adds one candidate per directory SafeDirs returns under ~/.pyenv/versions, after
                // the two system paths: a directory d gives d/bin/python3, labelled pyenv.
                foreach (string d in RuntimeLocationHelpers.SafeDirs(
                    System.IO.Path.Combine(home, ".pyenv", "versions"), "*"))
                    candidates.Add(new(System.IO.Path.Combine(d, "bin", "python3"), "pyenv"));
                break;
            case RuntimeKind.Node:
                candidates.Add(new("/usr/bin/node", "System"));
                candidates.Add(new("/usr/local/bin/node", "System"));
                foreach (string d in RuntimeLocationHelpers.SafeDirs(
                    System.IO.Path.Combine(home, ".nvm", "versions", "node"), "*"))
                    candidates.Add(new(System.IO.Path.Combine(d, "bin", "node"), "nvm"));
                break;
            case RuntimeKind.DotNet:
                candidates.Add(new("/usr/bin/dotnet", "System"));
                candidates.Add(new("/usr/local/bin/dotnet", "System"));
                // .NET has no version-manager scan here; the two share/dotnet paths carry the
                // label .NET rather than System.
                candidates.Add(new("/usr/local/share/dotnet/dotnet", ".NET"));
                candidates.Add(new("/usr/share/dotnet/dotnet", ".NET"));
                break;
            case RuntimeKind.Ruby:
                candidates.Add(new("/usr/bin/ruby", "System"));
                candidates.Add(new("/usr/local/bin/ruby", "System"));
                foreach (string d in RuntimeLocationHelpers.SafeDirs(
                    System.IO.Path.Combine(home, ".rbenv", "versions"), "*"))
                    candidates.Add(new(System.IO.Path.Combine(d, "bin", "ruby"), "rbenv"));
                // rbenv candidates come before rvm ones, and both come after the system paths.
                foreach (string d in RuntimeLocationHelpers.SafeDirs(
                    System.IO.Path.Combine(home, ".rvm", "rubies"), "*"))
                    candidates.Add(new(System.IO.Path.Combine(d, "bin", "ruby"), "rvm"));
                break;
            case RuntimeKind.Java:
                // Order for Java is JAVA_HOME, each JVM directory under /usr/lib/jvm,
                // /usr/bin/java, then SDKMAN installs; an empty or unset JAVA_HOME adds nothing.
                string? jh = System.Environment.GetEnvironmentVariable("JAVA_HOME");
                if (!string.IsNullOrEmpty(jh)) candidates.Add(new(System.IO.Path.Combine(jh, "bin", "java"), "JAVA_HOME"));
                foreach (string d in RuntimeLocationHelpers.SafeDirs("/usr/lib/jvm", "*"))
                    candidates.Add(new(System.IO.Path.Combine(d, "bin", "java"), "JVM"));
                candidates.Add(new("/usr/bin/java", "System"));
                foreach (string d in RuntimeLocationHelpers.SafeDirs(
                    System.IO.Path.Combine(home, ".sdkman", "candidates", "java"), "*"))
                    candidates.Add(new(System.IO.Path.Combine(d, "bin", "java"), "SDKMAN"));
                break;
        }
        // A kind without a case falls through the switch and gets an empty list.
        return candidates;
    }
}
