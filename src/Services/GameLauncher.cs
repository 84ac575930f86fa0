/*
 * Checks that the configured client exe is in a game folder, counts running copies by process
 * name, and starts the client through the shell with the game folder as its working directory.
 */
using System.Diagnostics;
using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Starts the game client.
/// </summary>
public static class GameLauncher
{
    /// <summary>True when the configured client exe is in the game folder.</summary>
    public static bool ClientExists(LauncherConfig config, string gameFolder) =>
        File.Exists(Path.Combine(gameFolder, config.ClientExe));

    /// <summary>How many client copies are already running.</summary>
    public static int RunningCount(LauncherConfig config)
    {
        // Process names carry no extension, so the exe name is stripped before the lookup.
        string name = Path.GetFileNameWithoutExtension(config.ClientExe);
        Process[] processes = Process.GetProcessesByName(name);
        // Only the count is needed, so each handle is released at once.
        foreach (Process p in processes) { p.Dispose(); }
        return processes.Length;
    }

    public static void Start(LauncherConfig config, string gameFolder)
    {
        string clientExe = Path.Combine(gameFolder, config.ClientExe);
        if (!File.Exists(clientExe))
        {
            throw new FileNotFoundException(
                "Could not find " + config.ClientExe + " in the game folder. " +
                "Try reinstalling from your game folder.", clientExe);
        }

        var info = new ProcessStartInfo
        {
            FileName = clientExe,
            WorkingDirectory = gameFolder,
            UseShellExecute = true,
        };

        // The launcher does not track the started client, and Start may return null, so any handle
        // is disposed right away.
        Process.Start(info)?.Dispose();
    }
}
