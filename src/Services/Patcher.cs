/*
 * Brings a game folder in line with a JSON manifest fetched over HTTP. RunAsync first resolves
 * each entry to a path kept under the folder and checks its size and SHA-256 to collect the files
 * that differ. Those are then downloaded one at a time into a sibling ".download" file, hashed
 * again, and only then moved over the target. A failed hash therefore leaves the existing file
 * untouched and ends the run with an exception. ResolveSafePath and BuildUrl are internal and are
 * also called by the launcher's own updater.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Fetches the server's patch-manifest and brings the game folder in line with
/// it: every file listed must exist with the expected SHA-256 and size, and
/// anything that doesn't match is downloaded (to a .download file, hash-checked,
/// then moved into place). Nothing is ever deleted - game files are left alone.
/// </summary>
public static class Patcher
{
    /// <returns>Every path the manifest covers (used for integrity checking).</returns>
    public static async Task<IReadOnlyList<string>> RunAsync(
        LauncherConfig config, string gameFolder,
        HttpClient http, IProgress<ProgressInfo> progress, CancellationToken ct)
    {
        // With no manifest URL the run reports completion and returns an empty list, so callers
        // get no paths to check.
        if (string.IsNullOrWhiteSpace(config.ManifestUrl))
        {
            progress.Report(new ProgressInfo(100, "No patch server set, skipping updates."));
            return Array.Empty<string>();
        }

        progress.Report(new ProgressInfo(0, "Checking for updates..."));
        string json = await http.GetStringAsync(config.ManifestUrl, ct);
        // A JSON "null" document deserializes to null and becomes an error here rather than an
        // empty patch.
        PatchManifest manifest = JsonSerializer.Deserialize<PatchManifest>(json, LauncherConfig.JsonOptions)
            ?? throw new InvalidDataException("The patch manifest is empty or invalid.");

        string root = Path.GetFullPath(gameFolder);
        string baseUrl = GetBaseUrl(config);

        // First pass: find out which files actually need fetching, so progress
        // can be reported per-byte on the second pass.
        var throttle = new ThrottledProgress(progress); // keep the flood of reports off the UI
        var pending = new List<(PatchFile File, string Local)>();
        // This pass reports progress by file count: with 4 files, finishing the second reports
        // 50%.
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            PatchFile f = manifest.Files[i];
            string local = ResolveSafePath(root, f.Path);
            throttle.Report(new ProgressInfo(((i + 1) * 100.0 / manifest.Files.Count), $"Verifying {f.Path}"),
                forceNow: false);
            if (!await IsCurrentAsync(local, f, ct)) pending.Add((f, local));
        }

        // Only pending files count toward the total, so files that are already current don't
        // dilute the download percentage.
        long total = pending.Sum(p => p.File.Size);
        long done = 0;

        foreach ((PatchFile f, string local) in pending)
        {
            // Cancellation is checked between files; the download and hashing calls also receive
            // the token.
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // For example, "bin/x.dll" downloads to "bin/x.dll.download" beside its target.
            string temp = local + ".download";

            using (HttpResponseMessage resp = await http.GetAsync(
                       BuildUrl(baseUrl, f.Path), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                using Stream src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None,
                    StreamHelper.DefaultCopyBuffer, useAsync: true);
                await StreamHelper.CopyAsync(src, dst, n =>
                {
                    // The done counter is never reset between files, so the percentage covers the
                    // whole pending set rather than the current file.
                    done += n;
                    throttle.Report(new ProgressInfo(StreamHelper.Percent(done, total), $"Downloading {f.Path}"),
                        forceNow: false);
                }, ct);
            }

            // The write stream was disposed at the end of the using block, so the hash reads the
            // complete file.
            if (!await HashMatchesAsync(temp, f.Sha256, ct))
            {
                File.Delete(temp);
                throw new InvalidDataException($"{f.Path} failed verification after download. Try again.");
            }

            // The move happens only after verification, replacing any outdated copy in one step.
            File.Move(temp, local, overwrite: true);
        }

        progress.Report(new ProgressInfo(100,
            pending.Count == 0 ? "Up to date." : $"Updated {pending.Count} file(s)."));
        // The list holds every manifest path, including files that were already current.
        return manifest.Files.Select(f => f.Path).ToList();
    }

    private static async Task<bool> IsCurrentAsync(string localPath, PatchFile file, CancellationToken ct)
    {
        if (!File.Exists(localPath)) return false;
        // Size is compared first, so a file with the wrong length is rejected without being read.
        if (new FileInfo(localPath).Length != file.Size) return false;
        return await HashMatchesAsync(localPath, file.Sha256, ct);
    }

    private static async Task<bool> HashMatchesAsync(string path, string expectedHex, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            StreamHelper.DefaultCopyBuffer, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).Equals(expectedHex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Joins a relative path under root and refuses anything that escapes it.</summary>
    internal static string ResolveSafePath(string root, string relative)
    {
        // Rooted entries such as "C:\x" or "\x" are refused outright, because Path.Combine would
        // discard the root.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException("Invalid path in patch manifest: " + relative);

        string full = Path.GetFullPath(Path.Combine(root, relative));
        // Appending the separator stops root "C:\Game" from accepting "C:\Game2\x", which shares
        // its text prefix.
        if (!full.StartsWith(root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Patch manifest path leaves the game folder: " + relative);
        return full;
    }

    private static string GetBaseUrl(LauncherConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.PatchBaseUrl))
            return config.PatchBaseUrl.TrimEnd('/') + "/";
        // Default: files live next to the manifest.
        return new Uri(new Uri(config.ManifestUrl), ".").ToString();
    }

    internal static string BuildUrl(string baseUrl, string relativePath)
    {
        // "data\my file.tre" becomes "data/my%20file.tre"; empty segments from doubled separators
        // are dropped.
        var parts = relativePath.Replace('\\', '/')
                                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                                .Select(Uri.EscapeDataString);
        return baseUrl + string.Join("/", parts);
    }
}
