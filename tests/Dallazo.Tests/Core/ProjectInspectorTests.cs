/*
 * Writes project files into a temp folder and checks what ProjectInspector reports as the primary
 * technology and the suggested launch command. A Node project with a dev script gives "npm run
 * dev" even though it also has a start script. A requirements.txt with app.py gives "python
 * app.py". A Gemfile with app.rb gives "bundle exec ruby app.rb", and its frontend folder with its
 * own package.json is reported as one nested project.
 */
using Dallazo.Core.Inspection;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Core;

public sealed class ProjectInspectorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-inspect-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task NodeProjectIsDetectedWithItsDevScript()
    {
        File.WriteAllText(Path.Combine(_dir, "package.json"),
            """{ "name": "web", "scripts": { "dev": "vite", "start": "node index.js" }, "dependencies": { "react": "18.0.0" } }""");

        var detection = await new ProjectInspector(NullLogger<ProjectInspector>.Instance).InspectAsync(_dir);

        Assert.Equal(TechnologyKind.NodeJs, detection.Primary?.Kind);
        Assert.Equal("npm run dev", detection.SuggestedLaunchCommand);
    }

    [Fact]
    public async Task PythonProjectSuggestsItsEntryScript()
    {
        File.WriteAllText(Path.Combine(_dir, "requirements.txt"), "flask==3.0\n");
        File.WriteAllText(Path.Combine(_dir, "app.py"), "print('hi')\n");

        var detection = await new ProjectInspector(NullLogger<ProjectInspector>.Instance).InspectAsync(_dir);

        Assert.Equal(TechnologyKind.Python, detection.Primary?.Kind);
        Assert.Equal("python app.py", detection.SuggestedLaunchCommand);
    }

    [Fact]
    public async Task BundledRubyRunsItsEntryFileAndAFrontendFolderIsANestedProject()
    {
        File.WriteAllText(Path.Combine(_dir, "Gemfile"), "source 'https://rubygems.org'\ngem 'sinatra'\n");
        File.WriteAllText(Path.Combine(_dir, "app.rb"), "puts 'hi'\n");
        Directory.CreateDirectory(Path.Combine(_dir, "frontend"));
        File.WriteAllText(Path.Combine(_dir, "frontend", "package.json"), """{ "name": "ui", "scripts": { "dev": "vite" } }""");

        var detection = await new ProjectInspector(NullLogger<ProjectInspector>.Instance).InspectAsync(_dir);

        Assert.Equal(TechnologyKind.Ruby, detection.Primary?.Kind);
        Assert.Equal("bundle exec ruby app.rb", detection.SuggestedLaunchCommand);
        Assert.Equal("frontend", Assert.Single(detection.NestedProjects).RelativePath);
    }
}
