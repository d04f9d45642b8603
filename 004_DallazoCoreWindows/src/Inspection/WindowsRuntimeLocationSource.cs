using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Inspection;
using Dallazo.Core.Models;

namespace Dallazo.Core.Windows.Inspection;

/// <summary>
/// Windows candidate paths for the language runtimes: the installers' default folders and the
/// per-user version managers. Names are the <c>.exe</c> names.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRuntimeLocationSource : IRuntimeLocationSource
{
    /// <summary>
    /// Windows paths are case-insensitive, so candidate paths are compared ignoring case.
    /// </summary>
    public StringComparer PathComparer => StringComparer.OrdinalIgnoreCase;

    /// <summary>For Python, the <c>py</c> launcher follows <c>python</c>.</summary>
    public IReadOnlyList<string> ExecutableNames(RuntimeKind kind) => kind switch
    {
        RuntimeKind.Php => ["php.exe"],
        RuntimeKind.Python => ["python.exe", "py.exe"],
        RuntimeKind.Node => ["node.exe"],
        RuntimeKind.DotNet => ["dotnet.exe"],
        RuntimeKind.Ruby => ["ruby.exe"],
        RuntimeKind.Java => ["java.exe"],
        _ => [],
    };

    /// <summary>
    /// Candidates are paths that may not exist on disk, in probe order: machine-wide installs
    /// before per-user ones.
    /// </summary>
    public IEnumerable<RuntimeCandidate> WellKnownCandidates(RuntimeKind kind)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var drive = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        var candidates = new List<RuntimeCandidate>();
        void AddEach(string root, string pattern, string relative, string source)
        {
            foreach (var d in RuntimeLocationHelpers.SafeDirs(root, pattern))
                candidates.Add(new(Path.Combine(d, relative), source));
        }

        switch (kind)
        {
            case RuntimeKind.Php:
                candidates.Add(new(Path.Combine(drive, "php", "php.exe"), "System"));
                AddEach(Path.Combine(drive, "tools"), "php*", "php.exe", "Chocolatey");
                break;
            case RuntimeKind.Python:
                AddEach(programFiles, "Python3*", "python.exe", "System");
                AddEach(Path.Combine(localAppData, "Programs", "Python"), "Python3*", "python.exe", "python.org");
                AddEach(Path.Combine(home, ".pyenv", "pyenv-win", "versions"), "*", "python.exe", "pyenv");
                break;
            case RuntimeKind.Node:
                candidates.Add(new(Path.Combine(programFiles, "nodejs", "node.exe"), "System"));
                if (Environment.GetEnvironmentVariable("NVM_HOME") is { Length: > 0 } nvm)
                    AddEach(nvm, "v*", "node.exe", "nvm");
                break;
            case RuntimeKind.DotNet:
                candidates.Add(new(Path.Combine(programFiles, "dotnet", "dotnet.exe"), ".NET"));
                break;
            case RuntimeKind.Ruby:
                AddEach(drive, "Ruby*", Path.Combine("bin", "ruby.exe"), "RubyInstaller");
                break;
            case RuntimeKind.Java:
                // JAVA_HOME is listed first, so an explicit user choice is probed before the
                // installed JDKs.
                if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
                    candidates.Add(new(Path.Combine(javaHome, "bin", "java.exe"), "JAVA_HOME"));
                foreach (var (vendor, pattern) in new[] { ("Java", "*"), ("Eclipse Adoptium", "*"), ("Microsoft", "jdk-*") })
                    AddEach(Path.Combine(programFiles, vendor), pattern, Path.Combine("bin", "java.exe"), "JVM");
                break;
        }
        return candidates;
    }
}
