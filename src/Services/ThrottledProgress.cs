using System.Diagnostics;
using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Passes on about ten reports a second and drops the rest, so a copy that reports every
/// buffer doesn't flood the window with updates it can't draw.
/// </summary>
public sealed class ThrottledProgress(IProgress<ProgressInfo> inner)
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);
    private readonly Stopwatch sinceLast = new();

    /// <summary>Passes the report on when forced or when the last one passed on is a tenth of a second old.</summary>
    public void Report(ProgressInfo info, bool forceNow = false)
    {
        if (!forceNow && sinceLast.IsRunning && sinceLast.Elapsed < Interval)
        {
            return;
        }
        sinceLast.Restart();
        inner.Report(info);
    }
}
