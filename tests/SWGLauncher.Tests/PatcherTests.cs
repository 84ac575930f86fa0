using System.Net.Http;
using SWGLauncher.Models;
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class PatcherTests
{
    private static readonly CancellationToken Ct = TestContext.Current.CancellationToken;

    [Fact]
    public async Task Run_DownloadsWhatDiffersAndReturnsEveryPath()
    {
        using var dir = new TempDir();
        // current.tre is not served, so it can only stay as it is.
        TestFiles.Manifest(dir, "www/patch/patch-manifest.json", ("current.tre", "current"), ("data/new.tre", "new"));
        dir.Write("www/patch/data/new.tre", "new");
        // The local current.tre already matches its manifest hash, so it needs no download.
        string game = Path.GetDirectoryName(dir.Write("game/current.tre", "current"))!;
        await using var server = await StandIn.StartAsync(dir["www"]);
        var config = new LauncherConfig { ManifestUrl = server.Url + "patch/patch-manifest.json" };

        var paths = await Patcher.RunAsync(config, game, new HttpClient(), new Reports(), Ct);

        // Unchanged files are returned too, in manifest order, with forward slashes as in the
        // manifest.
        Assert.Equal(["current.tre", "data/new.tre"], paths);
        Assert.Equal("new", File.ReadAllText(Path.Combine(game, "data", "new.tre")));

        // The manifest file is rewritten, so the next request gets a path with "..", which must
        // throw InvalidDataException before anything is written outside the game folder.
        TestFiles.Manifest(dir, "www/patch/patch-manifest.json", ("../outside.tre", "x"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Patcher.RunAsync(config, game, new HttpClient(), new Reports(), Ct));
    }

    [Fact]
    public async Task Run_WithoutAManifestUrl_ReportsAndReturnsNothing()
    {
        var reports = new Reports();
        Assert.Empty(await Patcher.RunAsync(new LauncherConfig(), Path.GetTempPath(), new HttpClient(), reports, Ct));
        // Exactly one progress report is sent, at 100 percent, so a progress bar still finishes.
        Assert.Equal(100, Assert.Single(reports.All).Percent);
    }
}
