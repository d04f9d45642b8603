/*
 * Builds macOS lookup data for finding language runtimes: the executable names to search for, a
 * path comparer, and an ordered list of candidate executable paths, each tagged with a source
 * label. WellKnownCandidates first adds fixed paths, then one path per directory that
 * RuntimeLocationHelpers.SafeDirs returns under version-manager or package roots. The home
 * directory is read once per call and shared by every branch. The order of entries is kept as
 * built, so earlier candidates come first for any caller that walks the list.
 */
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Inspection;
using Dallazo.Core.Models;

namespace Dallazo.Core.Mac.Inspection;

/// <summary>
/// macOS well-known runtime install locations.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacRuntimeLocationSource : IRuntimeLocationSource
{
    /// <summary>
    /// Ordinal and case-insensitive, so "/usr/bin/PHP" and "/usr/bin/php" compare as equal.
    /// </summary>
    public StringComparer PathComparer => StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Within a kind the array order is the search order, so python3 is tried before python. A kind
    /// with no case here gets an empty array.
    /// </summary>
    public IReadOnlyList<string> ExecutableNames(RuntimeKind kind) => kind switch
    {
        RuntimeKind.Php => ["php"],
        RuntimeKind.Python => ["python3", "python"],
        RuntimeKind.Node => ["node"],
        RuntimeKind.DotNet => ["dotnet"],
        RuntimeKind.Ruby => ["ruby"],
        RuntimeKind.Java => ["java"],
        _ => Array.Empty<string>()
    };

    public IEnumerable<RuntimeCandidate> WellKnownCandidates(RuntimeKind kind)
    {
        // When HOME is unset, home is empty, so Path.Combine(home, ".pyenv", "versions") gives the
        // relative ".pyenv/versions" instead of throwing.
        var home = Environment.GetEnvironmentVariable("HOME") ?? string.Empty;
        var list = new List<RuntimeCandidate>();

        switch (kind)
        {
            case RuntimeKind.Php:
                list.Add(new RuntimeCandidate("/usr/bin/php", "System"));
                list.Add(new RuntimeCandidate("/usr/local/bin/php", "Homebrew"));
                list.Add(new RuntimeCandidate("/opt/homebrew/bin/php", "Homebrew"));
                // Both Homebrew prefixes are scanned for directories matching php*, and each match
                // d yields d/bin/php.
                foreach (var root in new[] { "/opt/homebrew/opt", "/usr/local/opt" })
                {
                    foreach (var d in RuntimeLocationHelpers.SafeDirs(root, "php*"))
                    {
                        list.Add(new RuntimeCandidate(Path.Combine(d, "bin", "php"), "Homebrew"));
                    }
                }

                break;
            case RuntimeKind.Python:
                list.Add(new RuntimeCandidate("/usr/bin/python3", "System"));
                list.Add(new RuntimeCandidate("/usr/local/bin/python3", "Homebrew"));
                list.Add(new RuntimeCandidate("/opt/homebrew/bin/python3", "Homebrew"));
                foreach (var d in RuntimeLocationHelpers.SafeDirs(Path.Combine(home, ".pyenv", "versions"), "*"))
                {
                    list.Add(new RuntimeCandidate(Path.Combine(d, "bin", "python3"), "pyenv"));
                }

                break;
            case RuntimeKind.Node:
                list.Add(new RuntimeCandidate("/usr/local/bin/node", "Homebrew"));
                list.Add(new RuntimeCandidate("/opt/homebrew/bin/node", "Homebrew"));
                foreach (var d in RuntimeLocationHelpers.SafeDirs(Path.Combine(home, ".nvm", "versions", "node"), "*"))
                {
                    list.Add(new RuntimeCandidate(Path.Combine(d, "bin", "node"), "nvm"));
                }

                break;
            case RuntimeKind.DotNet:
                list.Add(new RuntimeCandidate("/usr/local/bin/dotnet", "System"));
                list.Add(new RuntimeCandidate("/usr/local/share/dotnet/dotnet", ".NET"));
                list.Add(new RuntimeCandidate("/opt/homebrew/bin/dotnet", "Homebrew"));
                break;
            case RuntimeKind.Ruby:
                list.Add(new RuntimeCandidate("/usr/bin/ruby", "System"));
                list.Add(new RuntimeCandidate("/usr/local/bin/ruby", "Homebrew"));
                list.Add(new RuntimeCandidate("/opt/homebrew/bin/ruby", "Homebrew"));
                // Both rbenv and rvm trees are scanned, so one Ruby kind can collect candidates
                // from two managers labelled separately.
                foreach (var d in RuntimeLocationHelpers.SafeDirs(Path.Combine(home, ".rbenv", "versions"), "*"))
                {
                    list.Add(new RuntimeCandidate(Path.Combine(d, "bin", "ruby"), "rbenv"));
                }

                foreach (var d in RuntimeLocationHelpers.SafeDirs(Path.Combine(home, ".rvm", "rubies"), "*"))
                {
                    list.Add(new RuntimeCandidate(Path.Combine(d, "bin", "ruby"), "rvm"));
                }

                break;
            case RuntimeKind.Java:
                // JAVA_HOME goes first and only when it is set and non-empty. Installed JVM
                // bundles follow, using their Contents/Home/bin/java layout.
                var jh = Environment.GetEnvironmentVariable("JAVA_HOME");
                if (!string.IsNullOrEmpty(jh))
                {
                    list.Add(new RuntimeCandidate(Path.Combine(jh, "bin", "java"), "JAVA_HOME"));
                }

                foreach (var d in RuntimeLocationHelpers.SafeDirs("/Library/Java/JavaVirtualMachines", "*"))
                {
                    list.Add(new RuntimeCandidate(Path.Combine(d, "Contents", "Home", "bin", "java"), "JVM"));
                }

                list.Add(new RuntimeCandidate("/usr/bin/java", "System"));
                list.Add(new RuntimeCandidate("/opt/homebrew/opt/openjdk/bin/java", "Homebrew"));
                foreach (var d in RuntimeLocationHelpers.SafeDirs(Path.Combine(home, ".sdkman", "candidates", "java"), "*"))
                {
                    list.Add(new RuntimeCandidate(Path.Combine(d, "bin", "java"), "SDKMAN"));
                }

                break;
        }

        // Candidates are returned without existence checks or de-duplication. If JAVA_HOME points
        // into a JVM bundle, the same java path appears twice under different labels. A kind with
        // no case here returns an empty list.
        return list;
    }
}
