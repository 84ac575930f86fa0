using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>Copies the game into the folder the player picks and checks a folder is actually there.</summary>
public static class ClientInstaller
{
    /// <summary>True if the folder exists and holds every one of the required files.</summary>
    public static bool LooksLikeClient(string folder, IEnumerable<string> requiredFiles) =>
        Directory.Exists(folder) && requiredFiles.All(f => File.Exists(Path.Combine(folder, f)));

    /// <summary>
    /// True when one folder is the other or is inside it. Copying a folder into itself would copy forever.
    /// </summary>
    public static bool IsSameOrNested(string a, string b)
    {
        // The trailing separator stops a sibling that merely shares a prefix from counting as
        // nested, so C:\Games\SWG2 is not inside C:\Games\SWG.
        string x = WithTrailingSeparator(Path.GetFullPath(a));
        string y = WithTrailingSeparator(Path.GetFullPath(b));
        return x.StartsWith(y, StringComparison.OrdinalIgnoreCase)
            || y.StartsWith(x, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies every file from the game into the new folder. Files that are already there and the right size are
    /// skipped, so running this twice is safe and confirms the copy.
    /// </summary>
    public static async Task CopyClientAsync(
        string source,
        string destination,
        IProgress<ProgressInfo> progress,
        CancellationToken ct)
    {
        string srcRoot = Path.GetFullPath(source);
        string dstRoot = Path.GetFullPath(destination);
        Directory.CreateDirectory(dstRoot);

        string[] files = Directory.GetFiles(srcRoot, "*", SearchOption.AllDirectories);
        // The total is taken once up front, so percentages are against the size of the source at
        // the start of the run.
        long total = files.Sum(f => new FileInfo(f).Length);
        long done = 0;
        var throttle = new ThrottledProgress(progress);

        foreach (string file in files)
        {
            ct.ThrowIfCancellationRequested();

            string relative = Path.GetRelativePath(srcRoot, file);
            string target = Path.Combine(dstRoot, relative);
            long size = new FileInfo(file).Length;

            // Already copied and the right size, so do not copy it again. This is what makes a second run a no-op.
            if (File.Exists(target) && new FileInfo(target).Length == size)
            {
                // Skipped files still count toward done, so a resumed copy reports its real
                // position instead of starting again from zero.
                done += size;
                throttle.Report(new ProgressInfo(StreamHelper.Percent(done, total), "Checking " + relative));
                continue;
            }

            // Path.GetRelativePath always yields a path below dstRoot here, so the directory name
            // is never null.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Write to a temp name and only move it into place after the whole file is through, so a cancel or a
            // crash never leaves a half file that a later run would mistake for a finished one.
            string temp = target + ".copying";
            await using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, StreamHelper.DefaultCopyBuffer, true))
            await using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, StreamHelper.DefaultCopyBuffer, true))
            {
                await StreamHelper.CopyAsync(src, dst, n =>
                {
                    // The callback runs on the copy's own continuation, one file at a time, so
                    // done is never updated from two places at once.
                    done += n;
                    throttle.Report(new ProgressInfo(StreamHelper.Percent(done, total), "Copying " + relative));
                }, ct);
            }

            // Overwrite is needed because an older file of the wrong size may already sit at the
            // target.
            File.Move(temp, target, true);
        }

        // Reported directly rather than through the throttle, so the final 100 is never dropped.
        progress.Report(new ProgressInfo(100, "Client files copied."));
    }

    private static string WithTrailingSeparator(string path) =>
        path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
}
