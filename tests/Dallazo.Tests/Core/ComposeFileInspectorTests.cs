/*
 * Checks which launch commands ComposeFileInspector treats as Docker Compose: both "docker
 * compose" and a docker-compose binary path count, while "compose" as a plain argument does not.
 */
using Dallazo.Core.Inspection;

namespace Dallazo.Tests.Core;

public sealed class ComposeFileInspectorTests
{
    [Theory]
    [InlineData("docker compose up -d", true)]
    [InlineData("/usr/local/bin/docker-compose up", true)]
    [InlineData("docker run compose", false)]
    public void ComposeLaunchCommandsAreRecognised(string command, bool expected)
    {
        Assert.Equal(expected, ComposeFileInspector.IsDockerComposeCommand(command));
    }
}
