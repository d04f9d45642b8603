/*
 * Checks the Project overview's Git section on folders made in the test host's temporary
 * directory. The first test builds a real repository with the git command line through the Git
 * helper. The second test uses a plain folder. Both load a draft project and wait for the page's
 * background Git read to finish.
 */
using System.Diagnostics;
using Dallazo.Core.Models;
using Dallazo.Core.Storage;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Desktop;

/// <summary>
/// The Project overview's view model as the desktop's container builds it, on repositories and
/// folders the tests make (and a temporary database).
/// </summary>
[Collection(DesktopCollection.Name)]
public sealed class ProjectOverviewTests : DesktopTestHost
{
    public ProjectOverviewTests()
        : base("overview")
    {
    }

    [Fact]
    public Task TheOverviewShowsTheBranchAndChangesOfARepository() => HeadlessUi.RunAsync(async () =>
    {
        var repo = Directory.CreateDirectory(Path.Combine(_dir, "repo")).FullName;
        // This makes a repository on branch trunk with one commit of a.txt. Rewriting a.txt then
        // gives an unstaged change, and b.txt gives an untracked file, with nothing staged.
        Git(repo, "init -q -b trunk");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "one");
        Git(repo, "add a.txt");
        // The -c settings give the commit an author, so it succeeds without any git identity
        // configured.
        Git(repo, "-c user.name=t -c user.email=t@t commit -q -m first");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "two");
        File.WriteAllText(Path.Combine(repo, "b.txt"), "new");

        var page = _provider.GetRequiredService<ProjectOverviewViewModel>();
        page.Load(Project.NewDraft("repo") with { Directory = repo });
        await HeadlessUi.Until(() => page.IsGitRepository && !page.IsLoadingGit);

        Assert.Equal("trunk", page.CurrentBranch);
        Assert.True(page.HasUnstagedChanges);
        Assert.True(page.HasUntrackedFiles);
        Assert.False(page.HasStagedChanges);
        Assert.True(page.IsDirty);
        Assert.Equal("first", Assert.Single(page.RecentCommits).Subject);
    });

    [Fact]
    public Task TheOverviewOfAPlainFolderIsNotARepository() => HeadlessUi.RunAsync(async () =>
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "plain")).FullName;
        var page = _provider.GetRequiredService<ProjectOverviewViewModel>();
        page.Load(Project.NewDraft("plain") with { Directory = folder });
        // Only the end of loading is awaited, since IsGitRepository stays false for a plain
        // folder.
        await HeadlessUi.Until(() => !page.IsLoadingGit);

        Assert.False(page.IsGitRepository);
        Assert.Null(page.GitMessage);
    });

    /// <summary>
    /// Runs git in the given directory, waits for it to exit, and fails the test on a non-zero exit
    /// code.
    /// </summary>
    private static void Git(string directory, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = directory })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
