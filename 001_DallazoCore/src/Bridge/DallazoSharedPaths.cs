using System.IO;
using System.Runtime.InteropServices;

namespace Dallazo.Core.Bridge;

/// <summary>
/// Shared data paths, kept in Core so every process resolves the same
/// <c>bridge.db</c>.
/// </summary>
public static class DallazoSharedPaths
{
    /// <summary>
    /// Every process builds the database path from this name and SharedDataRoot, so changing either
    /// splits them across files.
    /// </summary>
    public const string BridgeFileName = "bridge.db";

    /// <summary>
    /// Cross-platform data directory:
    /// <list type="bullet">
    /// <item><description>Windows: <c>%ProgramData%\Dallazo\</c></description></item>
    /// <item><description>Other platforms: <c>Dallazo</c> under
    /// <see cref="Environment.SpecialFolder.LocalApplicationData"/>.</description></item>
    /// </list>
    /// </summary>
    public static string SharedDataRoot
    {
        get
        {
            // On Windows the folder is machine-wide, so all users share one bridge.db; elsewhere
            // it is per user under LocalApplicationData.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The folder is named Dallazo on every platform.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Dallazo");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dallazo");
        }
    }

    public static string BridgeDatabaseFile => Path.Combine(SharedDataRoot, BridgeFileName);

    /// <summary>
    /// The application's own SQLite database (projects, sessions, settings), beside bridge.db.
    /// </summary>
    public static string DatabaseFile => Path.Combine(SharedDataRoot, "dallazo.db");
}
