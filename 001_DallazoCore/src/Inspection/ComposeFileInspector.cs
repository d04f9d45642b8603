namespace Dallazo.Core.Inspection;

/// <summary>
/// Reads launch commands that run Docker Compose.
/// </summary>
public static class ComposeFileInspector
{
    /// <summary>
    /// True for <c>docker-compose ...</c> and for <c>docker compose ...</c> (the first word after
    /// <c>docker</c> that is not an option is <c>compose</c>). The executable may carry a path or
    /// an extension.
    /// </summary>
    public static bool IsDockerComposeCommand(string? launchCommand)
    {
        if (string.IsNullOrWhiteSpace(launchCommand)) return false;
        var words = launchCommand.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var exe = Path.GetFileNameWithoutExtension(words[0].Trim('"', '\'').Replace('\\', '/').Split('/')[^1]);
        if (exe.Equals("docker-compose", StringComparison.OrdinalIgnoreCase)) return true;
        if (!exe.Equals("docker", StringComparison.OrdinalIgnoreCase)) return false;
        var command = words.Skip(1).FirstOrDefault(w => !w.StartsWith('-'));
        return string.Equals(command, "compose", StringComparison.OrdinalIgnoreCase);
    }
}
