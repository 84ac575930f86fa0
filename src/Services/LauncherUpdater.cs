using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Keeps the launcher itself up to date: before the patcher runs, fetch that
/// folder's patch-manifest, and if the launcher file in it is new or changed,
/// download it, swap it in and restart. Launcher files are replaced by
/// renaming the running exe aside (it may be locked while it runs), so each
/// run first removes whatever an earlier update left behind.
///
/// The update location is separate from the game's patch folder.
/// </summary>
public static class LauncherUpdater
{
    private const string OldSuffix = ".old";

    /// <summary>Removes a leftover ".old" copy of the launcher, if an earlier
    /// update left one behind. Call this before anything else at startup.</summary>
    public static void CleanUpAfterUpdate()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // The delete is skipped when the process path is unknown.
            if (exe != null && File.Exists(exe + OldSuffix)) File.Delete(exe + OldSuffix);
        }
        catch { /* still locked by the previous instance; next run gets it */ }
    }

    /// <summary>
    /// Updates the launcher from <see cref="LauncherConfig.LauncherUpdateUrl"/>
    /// if a newer copy is there, and restarts. Once it returns false the
    /// caller carries on with the game - no update, already up to date, no
    /// update URL set, or the update couldn't be fetched right now.
    /// </summary>
    public static async Task<bool> UpdateAsync(LauncherConfig config, HttpClient http,
        IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(config.LauncherUpdateUrl) || exe == null) return false;

        // A short deadline for the check itself: a launcher update is a bonus,
        // and the game never waits on a server that won't answer.
        PatchManifest? manifest;
        try
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This 15-second limit covers only the manifest fetch; the downloads run on the
            // caller's token alone.
            linked.CancelAfter(TimeSpan.FromSeconds(15));
            string json = await http.GetStringAsync(config.LauncherUpdateUrl, linked.Token);
            manifest = JsonSerializer.Deserialize<PatchManifest>(json, LauncherConfig.JsonOptions);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false; // couldn't check - don't let that block the game
        }
        // A manifest that parses to null or lists no files counts as "nothing to update".
        if (manifest == null || manifest.Files.Count == 0) return false;

        string exeDir = Path.GetFullPath(Path.GetDirectoryName(exe)!);
        string baseUrl = new Uri(new Uri(config.LauncherUpdateUrl), ".").ToString();

        // Anything the manifest mentions that differs from what's on disk.
        var pending = new List<(PatchFile File, string Local)>();
        foreach (PatchFile f in manifest.Files)
        {
            // Every manifest path is checked before anything is downloaded, so one entry that
            // escapes the launcher folder throws here instead of returning false.
            string local = Patcher.ResolveSafePath(exeDir, f.Path);
            if (!await MatchesAsync(local, f, ct)) pending.Add((f, local));
        }
        if (pending.Count == 0) return false; // up to date - launch normally

        progress.Report(new ProgressInfo(0, "Updating the launcher..."));

        // Download everything to ".download" copies; only a fully verified set
        // gets swapped in, so a half-finished update can't brick the launcher.
        var downloaded = new List<(PatchFile File, string Local, string Temp)>();
        try
        {
            foreach ((PatchFile f, string local) in pending)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                string temp = local + ".download";
                using HttpResponseMessage resp = await http.GetAsync(
                    Patcher.BuildUrl(baseUrl, f.Path), HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                using Stream src = await resp.Content.ReadAsStreamAsync(ct);
                await using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None,
                                 StreamHelper.DefaultCopyBuffer, useAsync: true))
                {
                    await StreamHelper.CopyAsync(src, dst, _ => { }, ct);
                }
                // The download is verified against the size as well as the hash before it counts
                // as complete.
                if (!await MatchesAsync(temp, f, ct))
                {
                    File.Delete(temp);
                    throw new InvalidDataException($"The launcher update ({f.Path}) failed verification.");
                }
                downloaded.Add((f, local, temp));
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // covers failed downloads too (TooManyRedirects, timeouts, ...):
            // an update that can't finish shouldn't keep the launcher from running
            foreach ((PatchFile _, string _, string temp) in downloaded) TryDelete(temp);
            progress.Report(new ProgressInfo(0, $"Couldn't update the launcher: {ex.Message}"));
            return false;
        }

        // Swap them in. The file this running copy was launched from is locked
        // but can be renamed (Windows) - renamed aside, later deleted.
        bool selfReplaced = false;
        try
        {
            foreach ((PatchFile f, string local, string temp) in downloaded)
            {
                // The running exe is told apart from support files by an ordinal, case-insensitive
                // path compare; only a match takes the rename-aside route.
                if (local.Equals(exe, StringComparison.OrdinalIgnoreCase))
                {
                    // A leftover ".old" that cleanup couldn't delete would make the rename fail,
                    // so it is cleared first.
                    TryDelete(exe + OldSuffix);
                    // Renaming comes before the move, since the running exe can't be overwritten
                    // in place but can be renamed.
                    File.Move(exe, exe + OldSuffix);
                    File.Move(temp, exe);
                    selfReplaced = true;
                }
                else
                {
                    File.Move(temp, local, overwrite: true);
                }
            }
        }
        catch (Exception ex)
        {
            // put the previous launcher back if the swap left it half done
            if (!File.Exists(exe) && File.Exists(exe + OldSuffix)) File.Move(exe + OldSuffix, exe);
            foreach ((PatchFile _, string _, string temp) in downloaded) TryDelete(temp);
            progress.Report(new ProgressInfo(0, $"Couldn't update the launcher: {ex.Message}"));
            return false;
        }

        if (!selfReplaced)
        {
            // Only support files were updated - no restart needed.
            progress.Report(new ProgressInfo(100, "Launcher files updated."));
            return false;
        }

        // Restart into the new launcher. If the new one can't be started,
        // finish this run without it.
        try
        {
            // True goes back only once the new process has been started, so the caller can close
            // this instance; if the start fails the new exe stays on disk for next time.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = exeDir })?.Dispose();
        }
        catch (Exception)
        {
            progress.Report(new ProgressInfo(100, "Launcher updated. The new version starts next time you open it."));
            return false;
        }
        progress.Report(new ProgressInfo(100, "Launcher updated. Restarting..."));
        return true;
    }

    private static async Task<bool> MatchesAsync(string path, PatchFile file, CancellationToken ct)
    {
        // Comparing the size first skips hashing a file that can't match.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        // ReadWrite sharing lets the hash read a file that another handle holds open for writing,
        // such as the running launcher's own files.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            StreamHelper.DefaultCopyBuffer, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best effort */ }
    }
}
