using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using SWGLauncher.Models;
using SWGLauncher.Services;
using static SWGLauncher.Services.ClientDownloader;

namespace SWGLauncher.Tests;

public class ClientDownloaderTests
{
    private static readonly string[] ConfigFiles =
        ["swgemu.cfg", "swgemu_live.cfg", "swgemu_login.cfg", "swgemu_preload.cfg", "swgemu_machineoptions.iff", "options.cfg"];

    private static readonly CancellationToken Ct = TestContext.Current.CancellationToken;

    /// <summary>A required2.txt line for a file with these contents.</summary>
    private static string Entry(string path, byte[] contents, string mark = "") =>
        $"{path};{contents.Length};{Convert.ToHexString(MD5.HashData(contents))}{mark}\n";

    private static string Entry(string path, string contents) => Entry(path, Encoding.UTF8.GetBytes(contents));

    /// <summary>Serves a client folder with these files listed and the config files beside them.</summary>
    private static void Serve(TempDir dir, string list)
    {
        dir.Write("www/client/required2.txt", list);
        foreach (string cfg in ConfigFiles)
        {
            dir.Write("www/client/" + cfg, "# " + cfg);
        }
    }

    [Fact]
    public async Task Install_CopiesFromTheSeedDownloadsTheRestAndFetchesTheConfigs()
    {
        using var dir = new TempDir();
        // bottom.tre is listed but not served, so it can only come from the seed.
        Serve(dir, Entry("bottom.tre", "tree") + Entry("data/patch.tre", "patch"));
        dir.Write("www/client/data/patch.tre", "patch");
        dir.Write("seed/bottom.tre", "tree");
        // The seed's patch.tre has the wrong contents, so that file has to be downloaded instead.
        dir.Write("seed/data/patch.tre", "wrong");
        await using var server = await StandIn.StartAsync(dir["www"]);
        var config = new LauncherConfig { ClientDownloadUrl = server.Url + "client" };
        string game = dir.Folder("game");

        int count = await RunAsync(Mode.Install, config, game, dir["seed"], new HttpClient(), new Reports(), Ct);

        // Two files went in: one from the seed and one from the server.
        Assert.Equal(2, count);
        Assert.Equal("tree", File.ReadAllText(Path.Combine(game, "bottom.tre")));
        Assert.Equal("patch", File.ReadAllText(Path.Combine(game, "data", "patch.tre")));
        Assert.All(ConfigFiles, cfg => Assert.Equal("# " + cfg, File.ReadAllText(Path.Combine(game, cfg))));
        // This saved list is what lets a later Quick run work with the server gone.
        Assert.True(File.Exists(Path.Combine(game, "launcher_client_files.txt")));
    }

    [Fact]
    public async Task WithTheServerStopped_QuickGoesByTheSavedListOrReturnsMinusOne()
    {
        using var dir = new TempDir();
        Serve(dir, Entry("bottom.tre", "tree"));
        dir.Write("www/client/bottom.tre", "tree");
        var server = await StandIn.StartAsync(dir["www"]);
        var config = new LauncherConfig { ClientDownloadUrl = server.Url + "client" };
        string game = dir.Folder("game"), empty = dir.Folder("empty");
        await RunAsync(Mode.Install, config, game, null, new HttpClient(), new Reports(), Ct);
        await server.DisposeAsync();

        // With the saved list, Quick finds nothing to do and returns 0. Without it, Quick returns
        // -1, while Install throws.
        Assert.Equal(0, await RunAsync(Mode.Quick, config, game, null, new HttpClient(), new Reports(), Ct));
        Assert.Equal(-1, await RunAsync(Mode.Quick, config, empty, null, new HttpClient(), new Reports(), Ct));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            RunAsync(Mode.Install, config, empty, null, new HttpClient(), new Reports(), Ct));
    }

    [Fact]
    public async Task Full_ReplacesWrongFilesDeletesMarkedOnesAndRefusesABadDownload()
    {
        using var dir = new TempDir();
        byte[] stockExe = TestFiles.Exe();
        string list = Entry("bottom.tre", "tree") + Entry("SWGEmu.exe", stockExe) + Entry("old.tre", "old"u8.ToArray(), ";D");
        Serve(dir, list);
        dir.Write("www/client/bottom.tre", "tree");
        dir.Write("game/bottom.tre", "TREE");
        dir.Write("game/old.tre", "old");
        // The client exe carries the launcher's own edits, which don't make it a wrong file.
        string exe = dir.Write("game/SWGEmu.exe", stockExe);
        ExePatcher.SetFrameRateLimit(exe, 60f);
        ExePatcher.SetLargeAddressAware(exe, true);
        await using var server = await StandIn.StartAsync(dir["www"]);
        var config = new LauncherConfig { ClientDownloadUrl = server.Url + "client" };
        string game = dir["game"];

        // Only bottom.tre is fetched. The edited exe isn't counted, and old.tre is deleted, not
        // counted.
        Assert.Equal(1, await RunAsync(Mode.Full, config, game, null, new HttpClient(), new Reports(), Ct));
        Assert.Equal("tree", File.ReadAllText(Path.Combine(game, "bottom.tre")));
        Assert.False(File.Exists(Path.Combine(game, "old.tre")));
        // The stock exe's backup survives the check.
        Assert.True(File.Exists(exe + ".original"));

        // The server's copy is the right size but not the listed file.
        dir.Write("www/client/required2.txt", list + Entry("bad.tre", "good"));
        dir.Write("www/client/bad.tre", "evil");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            RunAsync(Mode.Full, config, game, null, new HttpClient(), new Reports(), Ct));
        // The pattern also catches any partial download of the rejected file, and none may be
        // left.
        Assert.Empty(Directory.GetFiles(game, "bad.tre*"));
    }
}
