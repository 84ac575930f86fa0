using System.Security.Cryptography;
using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Turns DXVK on or off in the game folder by putting the configured d3d9.dll next to the client, or by
/// putting the client's own d3d9.dll back.
/// </summary>
public static class DxvkManager
{
    private const string TargetName = "d3d9.dll";

    /// <summary>Where the configured DXVK d3d9.dll sits, relative to the launcher folder.</summary>
    public static string SourcePath(LauncherConfig config) =>
        Path.Combine(AppContext.BaseDirectory, config.DxvkDllPath);

    /// <summary>True when the configured DXVK d3d9.dll is in the launcher folder.</summary>
    public static bool IsAvailable(LauncherConfig config) =>
        File.Exists(SourcePath(config));

    /// <summary>
    /// Puts the configured d3d9.dll in the game folder, or puts the client's own d3d9.dll back.
    /// The backup of the existing one is only ever written once, so enabling again never replaces it with a
    /// copy of DXVK.
    /// </summary>
    /// <exception cref="FileNotFoundException">Vulkan rendering is on but the source dll is missing.</exception>
    public static void Apply(LauncherConfig config, string gameFolder, bool enable)
    {
        string source = SourcePath(config);
        string target = Path.Combine(gameFolder, TargetName);
        string backup = target + ".original";

        if (enable)
        {
            if (!File.Exists(source))
            {
                throw new FileNotFoundException(
                    "Vulkan rendering is turned on, but the DXVK files are missing from the launcher folder. " +
                    "Turn it off in Settings or reinstall the launcher.", source);
            }

            // Already the very file, so do nothing. Otherwise keep whatever was here once and put our copy in place.
            if (File.Exists(target) && SameFile(source, target)) { return; }

            // The backup is made only if none exists yet, so a second enable after a failed swap
            // cannot overwrite the client's own dll with a copy of DXVK.
            if (File.Exists(target) && !File.Exists(backup))
            {
                File.Move(target, backup);
            }

            File.Copy(source, target, overwrite: true);
            return;
        }

        // Ours is in there, so remove it and put back what was there before, if anything.
        if (File.Exists(target) && File.Exists(source) && SameFile(source, target))
        {
            // Only our exact copy is deleted; a d3d9.dll that differs is left where it is.
            File.Delete(target);
        }

        // Restores the backup only when nothing is in the way, so a dll placed there by someone
        // else is kept.
        if (!File.Exists(target) && File.Exists(backup))
        {
            File.Move(backup, target);
        }
    }

    private static bool SameFile(string a, string b)
    {
        // Cheap size check first, so different builds compare in nothing flat and the expensive
        // read only happens when the files really are the same length.
        if (new FileInfo(a).Length != new FileInfo(b).Length) { return false; }

        using var fileA = File.OpenRead(a);
        using var fileB = File.OpenRead(b);
        // Compares hashes of the full contents; equal lengths alone are not taken as proof.
        return SHA256.HashData(fileA).AsSpan().SequenceEqual(SHA256.HashData(fileB));
    }
}
