using System.Net.Http;
using SWGLauncher.Models;
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class LauncherUpdaterTests
{
    private static readonly CancellationToken Ct = TestContext.Current.CancellationToken;

    [Fact]
    public async Task Update_DownloadsASupportFileBesideTheLauncherWithoutARestart()
    {
        // The tests run as their own exe, so the launcher's folder is the test's bin folder.
        string launcherDir = Path.GetDirectoryName(Environment.ProcessPath)!;
        // The update writes next to Environment.ProcessPath, so this confirms that folder is the
        // test's bin folder before the file is checked there.
        Assert.Equal(Path.GetFullPath(AppContext.BaseDirectory), Path.GetFullPath(launcherDir + "/"));
        string support = Path.Combine(launcherDir, "updater-test-support.txt");
        // A copy left by an earlier run would hide whether this run downloaded the file.
        File.Delete(support);
        using var dir = new TempDir();
        TestFiles.Manifest(dir, "www/launcher/patch-manifest.json", ("updater-test-support.txt", "support"));
        dir.Write("www/launcher/updater-test-support.txt", "support");
        var server = await StandIn.StartAsync(dir["www"]);
        var config = new LauncherConfig { LauncherUpdateUrl = server.Url + "launcher/patch-manifest.json" };
        try
        {
            // False here means no restart is needed, because only a support file changed.
            Assert.False(await LauncherUpdater.UpdateAsync(config, new HttpClient(), new Reports(), Ct));
            Assert.Equal("support", File.ReadAllText(support));
        }
        finally
        {
            // Deleted in the finally block so the bin folder is left as it was.
            File.Delete(support);
        }

        await server.DisposeAsync();
        // The server is disposed, so the request fails and UpdateAsync reports false rather than
        // throwing.
        Assert.False(await LauncherUpdater.UpdateAsync(config, new HttpClient(), new Reports(), Ct));
        Assert.False(await LauncherUpdater.UpdateAsync(new LauncherConfig(), new HttpClient(), new Reports(), Ct));
    }
}
