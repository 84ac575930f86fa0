using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using SWGLauncher.Models;
namespace SWGLauncher.Services;

/// <summary>
/// An install has two jobs: get the game's client files in place, and get the client pointed at the
/// server. The first half is the whole job of SWGEmu's own launcher, so this does what that launcher
/// does: it fetches the file list from SWGEmu's server, checks the game folder against it, copies any
/// missing files from a game folder that's already installed (since every installed copy of the game
/// carries the same client), and downloads whatever is left. Then, if the main config is missing, it
/// fetches the configs that point the client at the server.
/// </summary>
public static class ClientDownloader
    {
        private sealed record ClientFile(string Path, long Size, string Md5, bool Delete);
        /// <summary>The file list saved on this machine at last run, used when SWGEmu's servers can't be reached.</summary>
        private const string SavedListFile = "launcher_client_files.txt";

        /// <summary>How much to check. The caller decides, so the same code serves a regular launch and "Repair game", and the same decision is made once rather than per file.</summary>
        public enum Mode
        {
            /// <summary>A first install: every file is checked against the list, and the list has to come from SWGEmu's server.</summary>
            Install,
            /// <summary>Every file is there with the right size. A regular launch, which has to stay fast.</summary>
            Quick,
            /// <summary>Every file is really what it's supposed to be: its contents are checked too, and anything wrong is replaced. Slow, and reading the whole game.</summary>
            Full,
        }

        /// <summary>Returns how many game files had to be fetched or replaced, or -1 when a quick check has no file list to go by.</summary>
        public static async Task<int> RunAsync(Mode mode, LauncherConfig config, string gameFolder,
        string? seedFolder, HttpClient http, IProgress<ProgressInfo> progress, CancellationToken ct)
    {
            // The root is made absolute, so every path resolved under it compares against the same
            // full path.
            string root = Path.GetFullPath(gameFolder);
            Directory.CreateDirectory(root);

            // The file list first, so the download can know its size and so a game folder that's already
            // complete finishes without another byte being read.
            progress.Report(new ProgressInfo(0, mode == Mode.Install
            ? "Getting the game file list from SWGEmu..."
            : "Checking game files..."));
            // A quick check doesn't need SWGEmu's server, and the list saved at last run is as good as a
            // fresh one for it. Asking first is what made every launch wait for a connection that may be
            // slow, and what let a server hiccup turn a working game into an error.
            (string? Server, List<ClientFile> Files)? fetched = mode == Mode.Quick ? await LoadSavedListAsync(root, ct) : null;
            // A list read from disk carries no host, so server stays null. This flag is what later
            // decides whether a fresh list is worth asking for.
            bool haveSavedList = fetched is not null;
            // An install never falls back to the saved list, so it always works from what the
            // server lists now. A full check may fall back to it. A quick check only gets here
            // when no saved list was found.
            fetched ??= await GetFileListAsync(config, root, http, allowSaved: mode != Mode.Install, ct);
            if (fetched is null)
            {
                if (mode == Mode.Quick)
                    return -1;
                throw new InvalidOperationException(
                "Couldn't get the game file list from SWGEmu's server. Check your connection, or install SWGEmu with its own launcher and choose its folder.");
            }
            string? server = fetched.Value.Server;
            List<ClientFile> files = fetched.Value.Files;

            // The file check and the copy or download both report through this throttle.
            var throttle = new ThrottledProgress(progress);

            async Task<List<(ClientFile File, string Local)>> FindPendingAsync(List<ClientFile> list)
            {
                var found = new List<(ClientFile File, string Local)>();
                var wanted = list.Where(f => !f.Delete).ToList();
                for (int i = 0; i < wanted.Count; i++)
                {
                    ClientFile file = wanted[i];
                    string local = Patcher.ResolveSafePath(root, file.Path);
                    // With an empty list the loop never runs, so the division never sees zero.
                    throttle.Report(new ProgressInfo((i + 1) * 100d / wanted.Count,
                    mode == Mode.Quick ? "Checking game files..." : "Checking " + file.Path));
                    // A quick check compares size only and never reads the contents.
                    bool ok = mode == Mode.Quick
                    ? File.Exists(local) && new FileInfo(local).Length == file.Size
                    : await MatchesAsync(local, file, config, ct);
                    if (!ok)
                        found.Add((file, local));
                }
                return found;
            }

            List<(ClientFile File, string Local)> pending = await FindPendingAsync(files);
            // Only a saved list that turned up missing or wrong files is checked against the
            // server's list. A complete folder never waits on the network.
            if (pending.Count > 0 && haveSavedList)
            {
                // The saved list reads as up to date even when the server has a later one, so the files
                // it missed were being left on whatever version the install already had.
                var fresh = await GetFileListAsync(config, root, http, allowSaved: false, ct);
                if (fresh is not null)
                {
                    server = fresh.Value.Server;
                    files = fresh.Value.Files;
                    // This reads the whole folder again against the fresh list, and the old
                    // pending list is dropped.
                    pending = await FindPendingAsync(files);
                }
            }

            // Files that don't belong in the game at all are removed, rather than left over.
            foreach (var file in files.Where(f => f.Delete))
            {
                string dead = Patcher.ResolveSafePath(root, file.Path);
                if (File.Exists(dead))
                    File.Delete(dead);
            }

            // This gives up before any byte is written when neither the server nor a seed folder
            // can supply anything. With a seed folder present, each file that the seed can't
            // supply fails on its own further down.
            if (pending.Count > 0 && server is null && (seedFolder is null || !Directory.Exists(seedFolder)))
            {
                throw new InvalidOperationException(
                $"{pending.Count} game file(s) are missing, and SWGEmu's server can't be reached to download them. Try again later.");
            }

            // The full size of every pending file is counted, even when a partial copy or a
            // wrong-sized file is already there.
            long needed = pending.Sum(p => p.File.Size);
            EnsureFreeSpace(root, needed);
            long done = 0;
            int count = 0;

            foreach (var (file, local) in pending)
            {
                ct.ThrowIfCancellationRequested();
                count++;
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);

                // Downloading into a partial file and only renaming it when it's complete means a dropped
                // connection leaves the part-way download with a name the "is this already here?" check
                // never accepts, so the next launch fetches that file again rather than taking the
                // half-finished one as done.
                string temp = local + ".download";
                long before = done;

                void ReportProgress(long n, string verb)
                {
                    done += n;
                    throttle.Report(new ProgressInfo(StreamHelper.Percent(done, needed),
                    $"{verb} {file.Path} ({count} of {pending.Count}, {Gb(done)} of {Gb(needed)} GB)"));
                }

                // A game folder that's already installed on this machine carries the same client, so a
                // file that matches there is copied rather than downloaded.
                bool copied = seedFolder is not null && await TryCopyFromSeedAsync(seedFolder, file, temp, config,
                n => ReportProgress(n, "Copying"), ct);
                if (!copied)
                {
                    // The seed copy may have reported some bytes before it failed, so the running
                    // total goes back to where this file started, and the download's bytes aren't
                    // counted on top of them.
                    done = before;
                    if (server is null)
                        throw new InvalidOperationException(
                        $"{file.Path} is missing, and SWGEmu's server can't be reached to download it. Try again later.");

                    // Reading headers only lets the body stream to disk without being buffered in
                    // memory.
                    using var response = await http.GetAsync(Patcher.BuildUrl(server, file.Path),
                    HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();

                    await using (var src = await response.Content.ReadAsStreamAsync(ct))
                    await using (var dest = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, StreamHelper.DefaultCopyBuffer, useAsync: true))
                    {
                        await StreamHelper.CopyAsync(src, dest, n => ReportProgress(n, "Downloading"), ct);
                    }

                    // A truncated or corrupted download can still be exactly the right length, so its
                    // contents are checked before it's kept.
                    if (!await MatchesAsync(temp, file, config, ct))
                    {
                        // The bad temp file is removed, and the whole run stops. Files already
                        // moved into place stay, so the next run picks up from there.
                        File.Delete(temp);
                        throw new InvalidDataException(
                        $"{file.Path} from SWGEmu's server failed its checksum. Try again.");
                    }

                }

                // A seed copy isn't hashed again here, because its source already passed the same
                // check before it was copied.
                File.Move(temp, local, overwrite: true);
                if (file.Path.Equals(config.ClientExe, StringComparison.OrdinalIgnoreCase))
                {
                    // The launcher's backup of the stock exe belongs to the file this one replaced, so it goes.
                    string backup = local + ".original";
                    if (File.Exists(backup))
                        File.Delete(backup);
                }
            }

            // The config files point the client at the server, and SWGEmu's required set doesn't include
            // them, so they're fetched on their own. They're written last because they aren't what any
            // of the file list's checksums describe.
            if (server is not null && !File.Exists(Path.Combine(root, config.MainCfgFile)))
            {
                foreach (string cfg in ConfigFiles)
                {
                    progress.Report(new ProgressInfo(100, "Downloading " + cfg));
                    byte[] text = await http.GetByteArrayAsync(Patcher.BuildUrl(server, cfg), ct);
                    // An empty response isn't written. The main config then stays missing, so the
                    // next run asks again.
                    if (text.Length > 0)
                        await File.WriteAllBytesAsync(Path.Combine(root, cfg), text, ct);
                }
            }

            progress.Report(new ProgressInfo(100,
            pending.Count == 0 ? "Game files are complete." : $"Fixed {pending.Count} game file(s)."));
            // The count covers files copied from a seed as well as files downloaded.
            return pending.Count;
    }

        /// <summary>
        /// Fetches SWGEmu's file list (required2.txt) and saves a copy of it on this machine. When no
        /// server answers, the saved copy is used instead if the caller allows it.
        /// </summary>
        private static async Task<(string? Server, List<ClientFile> Files)?> GetFileListAsync(LauncherConfig config, string root,
        HttpClient http, bool allowSaved, CancellationToken ct)
        {
            string url = config.ClientDownloadUrl.TrimEnd('/') + "/";

            // SWGEmu's client servers answer HTTPS too, so that's tried first, and every game file then
            // comes from whichever host gave the list.
            var bases = new List<string>();
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                bases.Add("https://" + url["http://".Length..]);
            bases.Add(url);

            string savedPath = Path.Combine(root, SavedListFile);

            foreach (string baseUrl in bases)
            {
                try
                {
                    // Each host gets 15 seconds, linked to the caller's token. A timeout lands in
                    // the catch below and moves on to the next host. The filter lets the caller's
                    // own cancellation through.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    string text = await http.GetStringAsync(baseUrl + "required2.txt", timeout.Token);

                    var files = Parse(text);
                    // A list that parses to nothing is treated like a failed request, and the next
                    // host is tried.
                    if (files.Count == 0) continue;   // a bad download, not a real (if empty) list

                    // The copy is only written once the text has parsed into at least one file, so
                    // a bad response never replaces a good saved list.
                    try { await File.WriteAllTextAsync(savedPath, text, ct); }
                    catch (IOException) { /* a copy that can't be saved costs nothing but next time's check */ }

                    return (baseUrl, files);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // try the next host
                }
            }

            // Offline. The list saved on this machine at last run lets a check go on without a
            // connection, when the caller allows it.
            return allowSaved ? await LoadSavedListAsync(root, ct) : null;
        }

        /// <summary>The file list written to disk on a previous successful fetch, for checks that can't reach SWGEmu's server.</summary>
        private static async Task<(string? Server, List<ClientFile> Files)?> LoadSavedListAsync(
            string root, CancellationToken ct)
        {
            string path = Path.Combine(root, SavedListFile);
            if (!File.Exists(path))
                return null;

            string text = await File.ReadAllTextAsync(path, ct);
            var files = Parse(text);
            // Null rather than an empty list, so an unreadable saved file counts the same as
            // having none.
            return files.Count > 0 ? (null, files) : null;
        }

        private static List<ClientFile> Parse(string text)
        {
            var files = new List<ClientFile>();
            foreach (string line in text.Split('\n'))
            {
                var parts = line.Trim().Split(';');
                // Each line is path;size;md5, with an optional fourth field "D" for a file to
                // delete. Trim also removes the '\r' of CRLF lines. Lines that don't fit are
                // skipped rather than failing the whole list.
                if (parts.Length < 3 || parts[0].Length == 0 || !long.TryParse(parts[1], out long size))
                    continue;

                string hash = parts[2].Trim();
                // An MD5 written as hex is always 32 characters.
                if (hash.Length != 32 || !hash.All(Uri.IsHexDigit))
                    continue;

                bool delete = parts.Length > 3 && parts[3].Trim().Equals("D", StringComparison.OrdinalIgnoreCase);
                // Paths are stored with forward slashes, whatever separator the list uses.
                files.Add(new ClientFile(parts[0].Trim().Replace('\\', '/'), size, hash, delete));
            }
            return files;
        }

        /// <summary>
        /// Gets a file from a game folder that's already installed, if there is one with the same size and
        /// checksum. Every game folder carries the same client, so any complete install can supply the rest.
        /// </summary>
        /// <remarks>
        /// On failure this returns false rather than throwing, so a folder that's gone away costs nothing
        /// but a download.
        /// </remarks>
        private static async Task<bool> TryCopyFromSeedAsync(string seedFolder, ClientFile file, string temp,
        LauncherConfig config, Action<long> onBytes, CancellationToken ct)
        {
            try
            {
                string source = Patcher.ResolveSafePath(Path.GetFullPath(seedFolder), file.Path);
                if (!await MatchesAsync(source, file, config, ct))
                    return false;

                await using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, StreamHelper.DefaultCopyBuffer, useAsync: true);
                await using var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, StreamHelper.DefaultCopyBuffer, useAsync: true);
                await StreamHelper.CopyAsync(src, dst, onBytes, ct);
                return true;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return false;
            }
    }

        /// <summary>
        /// Whether a file is exactly the one the list describes. A size mismatch settles it by itself,
        /// since a truncated download is the ordinary way a file goes wrong. The client exe is checked
        /// with the launcher's own edits taken out, since the list's hash is of the stock file.
        /// </summary>
        private static async Task<bool> MatchesAsync(string path, ClientFile file, LauncherConfig config, CancellationToken ct)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
                return false;

            if (Path.GetFileName(file.Path).Equals(config.ClientExe, StringComparison.OrdinalIgnoreCase))
            {
                // The launcher's own anti-stutter and large-address-aware edits are rewrites of this
                // exact file, so its hash won't match SWGEmu's until those edits are subtracted too -
                // otherwise a repair would download it again, and again after every launch.
                byte[] current = ExePatcher.WithStockFrameRate(await File.ReadAllBytesAsync(path, ct));
                if (Md5Matches(current, file.Md5))
                {
                    return true;
                }
                // The stock framerate alone didn't match, so the large-address-aware flag is
                // undone as well. A null means there was nothing to flip, and the file doesn't
                // match.
                byte[]? beforeSwap = ExePatcher.WithLargeAddressAwareFlipped(current);
                return beforeSwap is not null && Md5Matches(beforeSwap, file.Md5);
            }

            // Streamed rather than File.ReadAllBytes, since holding a whole game file just to hash it is waste.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, StreamHelper.DefaultCopyBuffer, useAsync: true);
            byte[] hash = await MD5.HashDataAsync(stream, ct);
            return Convert.ToHexString(hash).Equals(file.Md5, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Md5Matches(byte[] data, string md5)
            => Convert.ToHexString(MD5.HashData(data)).Equals(md5, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stops near the start on a drive with too little room, rather than a cryptic "There is not
        /// enough space on the disk" three gigabytes in. Best effort: a folder on something without a
        /// drive letter just skips the check.
        /// </summary>
        private static void EnsureFreeSpace(string folder, long needed)
    {
            if (needed <= 0)
                return;

            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(folder)!);
                // 200L << 20 is 209,715,200 bytes. For example, a 3,000,000,000-byte download
                // needs about 3,209,715,200 bytes free.
                const long headroom = 200L << 20;   // some room to spare beyond the download itself
                if (drive.AvailableFreeSpace < needed + headroom)
                {
                    throw new IOException(
                    $"Not enough disk space: the game needs {Gb(needed + headroom)} GB free on {drive.Name}, " +
                    $"and {Gb(drive.AvailableFreeSpace)} GB is free.");
                }
            }
            catch (ArgumentException)
            {
                // no drive letter - e.g. a network share
            }
    }

    /// <summary>
    /// This uses decimal gigabytes, so 3,209,715,200 shows as "3.2". It follows the user's culture,
    /// so the separator may be a comma.
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1e9).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The config files fetched from SWGEmu's server when the game folder has no main config yet.</summary>
    private static readonly string[] ConfigFiles =
    {
        "swgemu.cfg",
        "swgemu_live.cfg",
        "swgemu_login.cfg",
        "swgemu_preload.cfg",
        "swgemu_machineoptions.iff",
        "options.cfg",
    };
}
