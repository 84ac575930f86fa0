using Microsoft.Win32;
using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Finds an existing copy of the game on this computer, so a player who already has it does not need to
/// download it again.
///
/// It looks at the install locations listed in the uninstall entries, then at a short list of known folder
/// names under each fixed drive root and the usual program and user folders.
/// </summary>
public static class ClientLocator
{
    // Folder names the game is commonly installed under.
    private static readonly string[] FolderNames =
    {
        "SWGEmu",
        @"Games\SWGEmu",
        "SWG",
        @"Games\SWG",
        "Star Wars Galaxies",
        @"Games\Star Wars Galaxies",
        "StarWarsGalaxies",
        @"Sony\Star Wars Galaxies",
        @"LucasArts\Star Wars Galaxies",
        @"SOE\Star Wars Galaxies",
    };

    /// <summary>
    /// What a scan turned up. <see cref="ClientFolder"/> when there is a game that is ready to play, so the launcher
    /// picks it up. <see cref="GameFolderWithoutSwgEmu"/> when there is the game but not the client yet, which is the
    /// one we want to add to instead of downloading another copy.
    /// </summary>
    public sealed record Result(string? ClientFolder, string? GameFolderWithoutSwgEmu);

    /// <summary>
    /// Folders inside or equal to exclude are skipped, so the destination of a copy is never
    /// offered back as its own source.
    /// </summary>
    public static Result Find(string clientExe, IEnumerable<string> requiredFiles, string exclude)
    {
        var required = requiredFiles.ToList();
        string? partial = null;

        // Candidates come lazily, so the scan stops touching the disk as soon as a ready folder is
        // found.
        foreach (string folder in Candidates())
        {
            try
            {
                // A folder that also holds the client exe is ready to play, so the scan stops there. A folder with
                // the game but without the client is kept in mind, and the scan keeps looking for a ready copy
                // before settling for that one.
                if (!ClientInstaller.LooksLikeClient(folder, required)) { continue; }
                // This is checked after LooksLikeClient, so the more costly path work only happens
                // for folders that hold the game.
                if (ClientInstaller.IsSameOrNested(folder, exclude)) { continue; }

                if (File.Exists(Path.Combine(folder, clientExe)))
                {
                    // A ready copy wins even over a partial one found earlier, since partial is
                    // only returned once every candidate has been tried.
                    return new Result(Path.GetFullPath(folder), null);
                }

                // Only the first partial folder is kept; later ones never replace it.
                partial ??= folder;
            }
            catch (Exception)
            {
                // A root we cannot check is one we skip, no matter why.
            }
        }

        return new Result(null, partial);
    }

    /// <summary>
    /// Every place to look, in order, without the same place twice.
    /// </summary>
    private static IEnumerable<string> Candidates()
    {
        // Case is ignored because Windows paths are, so C:\SWG and c:\swg count as one place.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string raw in RawCandidates())
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            string full;
            // Uninstall entries often hold quoted or padded paths; a value GetFullPath rejects is
            // dropped instead of ending the scan.
            try { full = Path.GetFullPath(raw.Trim().Trim('"')); }
            catch (Exception) { continue; }

            if (seen.Add(full)) { yield return full; }
        }
    }

    private static IEnumerable<string> RawCandidates()
    {
        // The folders the uninstall entries say the game was installed to, and their SWGEmu subfolder.
        foreach (string found in InstalledProgramFolders())
        {
            yield return found;
            // Some installs put the emulator client in an SWGEmu subfolder of the game folder.
            yield return Path.Combine(found, "SWGEmu");
        }

        // Fixed drive roots and the usual program and user folders, each with every known folder name.
        var parents = new List<string?>();
        // Only fixed drives that are ready, so empty card readers and network shares are never
        // probed.
        foreach (DriveInfo drive in SafeDrives())
        {
            parents.Add(drive.RootDirectory.FullName);
        }
        parents.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        parents.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        parents.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        parents.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        parents.Add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

        // GetFolderPath returns an empty string when a folder does not exist on this system, and
        // those entries are skipped.
        foreach (string? place in parents.Where(p => !string.IsNullOrEmpty(p)))
        {
            foreach (string name in FolderNames)
            {
                yield return Path.Combine(place!, name);
            }
        }
    }

    private static IEnumerable<DriveInfo> SafeDrives()
    {
        try
        {
            // ToList inside the try makes IsReady run here, so a drive that throws while being
            // checked is caught by this handler.
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<DriveInfo>();
        }
    }

    private static List<string> InstalledProgramFolders()
    {
        var folders = new List<string>();
        const string root = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // The WOW6432Node key holds entries written by 32 bit installers on 64 bit Windows, which
        // the default view would not show.
        foreach ((RegistryHive hive, string path) in new[]
        {
            (RegistryHive.LocalMachine, root),
            (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.CurrentUser, root),
        })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                using var key = baseKey.OpenSubKey(path);
                if (key is null)
                {
                    continue;
                }

                foreach (string name in key.GetSubKeyNames())
                {
                    using var sub = key.OpenSubKey(name);
                    // Entries without a DisplayName become an empty string and fail the match
                    // below.
                    string display = sub?.GetValue("DisplayName") as string ?? "";
                    if (!(display.Contains("Star Wars Galaxies", StringComparison.OrdinalIgnoreCase)
                        || display.Contains("SWGEmu", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Trimmed here, before the SWGEmu subfolder is joined to it, so a quoted or padded
                    // location does not leave a quote inside the subfolder's path.
                    string? where = (sub?.GetValue("InstallLocation") as string)?.Trim().Trim('"');
                    if (!string.IsNullOrEmpty(where))
                    {
                        folders.Add(where);
                    }
                }
            }
            catch (Exception)
            {
                // No uninstall list to read, or we cannot read it, and that is not worth a message.
            }
        }

        return folders;
    }
}
