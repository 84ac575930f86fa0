using SWGLauncher.Models;
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class ClientConfigWriterTests
{
    private static readonly LauncherConfig Config = new();

    [Fact]
    public void Write_WritesOptionsLoginAndPatchConfigsAndIncludesThemOnce()
    {
        using var game = new TempDir();
        string main = game.Write("swgemu.cfg", ".include \"swgemu_live.cfg\"");
        string live = game.Write("swgemu_live.cfg", "[SharedFile]\n  maxSearchPriority=10\nsearchTree_00_1=bottom.tre\n");
        var settings = new UserSettings { GameFolder = game.Root, CameraZoom = 25, SoundEnabled = false, BumpMapping = false };

        // Writing twice checks that each include is added once, not once per run.
        ClientConfigWriter.Write(Config, settings, ["patch_a.tre", @"sub\patch_b.tre", "notes.txt"]);
        ClientConfigWriter.Write(Config, settings, ["patch_a.tre", @"sub\patch_b.tre", "notes.txt"]);

        string options = File.ReadAllText(game["options.cfg"]);
        // Line endings are normalised so the check holds whatever ending the writer uses.
        Assert.Contains("[ClientAudio]\n\tdisableMiles=1", options.ReplaceLineEndings("\n"));
        Assert.Contains("[ClientTerrain]\n\tdot3Terrain=0", options.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("soundProvider", options);
        string login = File.ReadAllText(game["swgemu_login.cfg"]);
        Assert.Contains("loginServerAddress0=127.0.0.1", login);
        Assert.Contains("loginServerPort0=44453", login);
        Assert.Contains("freeChaseCameraMaximumZoom=10", login);
        // Only .tre entries are listed, with the backslash turned into a slash. The two patches
        // take slots 20 and 21, and maxSearchPriority follows the last one.
        Assert.Equal(["[SharedFile]", "maxSearchPriority=21", "searchTree_00_20=patch_a.tre", "searchTree_00_21=sub/patch_b.tre"],
            File.ReadAllLines(game["launcher_patch.cfg"]));
        // The live config's own limit is raised to 21 as well, keeping its indent.
        Assert.Contains("  maxSearchPriority=21", File.ReadAllLines(live));
        string mainText = File.ReadAllText(main);
        // Two pieces from Split mean the include appears exactly once.
        Assert.Equal(2, mainText.Split(".include \"options.cfg\"").Length);
        Assert.Equal(2, mainText.Split(".include \"launcher_patch.cfg\"").Length);
    }

    [Fact]
    public void Write_WithoutMainConfig_Throws()
    {
        using var game = new TempDir();
        Assert.Throws<FileNotFoundException>(() =>
            ClientConfigWriter.Write(Config, new UserSettings { GameFolder = game.Root }, []));
    }

    [Fact]
    public void LoginName_IsTheOnlyLoginKeyLeftAndSavedPasswordsGo()
    {
        using var game = new TempDir();
        string other = game.Write("swgemu.cfg", "[ClientGame]\nloginClientID=old\nloginClientPassword=secret\nautoConnectToLoginServer=1\nkeep=1\n");
        string login = game.Write("swgemu_login.cfg", "[ClientGame]\nloginClientPassword=secret\nloginServerPort0=44453\n");
        string legacy = game.Write("launcher_login.cfg", "loginClientPassword=secret\n");

        ClientConfigWriter.WriteLoginName(Config, game.Root, "Han");
        ClientConfigWriter.RemoveSavedPassword(Config, game.Root);

        // Every login key, the name included, goes from swgemu.cfg; only the unrelated key stays.
        Assert.Equal(["[ClientGame]", "keep=1"], File.ReadAllLines(other));
        // The name is kept in swgemu_login.cfg alone, added after the keys already there.
        Assert.Equal(["[ClientGame]", "loginServerPort0=44453", "loginClientID=Han"], File.ReadAllLines(login));
        // The old file is emptied, not deleted.
        Assert.Equal("", File.ReadAllText(legacy));
    }
}
