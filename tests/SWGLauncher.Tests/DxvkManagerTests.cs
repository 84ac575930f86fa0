/*
 * Checks that DxvkManager.Apply swaps a DXVK d3d9.dll into the game folder, keeping the client's
 * own copy as d3d9.dll.original, and swaps it back when disabled.
 */
using SWGLauncher.Models;
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class DxvkManagerTests
{
    [Fact]
    public void Apply_SwapsDxvkInAndTheClientsOwnDllBack()
    {
        using var dir = new TempDir();
        var config = new LauncherConfig { DxvkDllPath = dir.Write("dxvk/d3d9.dll", "dxvk") };
        string game = Path.GetDirectoryName(dir.Write("game/d3d9.dll", "stock"))!;

        DxvkManager.Apply(config, game, enable: true);
        // A second enable must not overwrite the backup with the DXVK copy, so the .original still
        // reads "stock" below.
        DxvkManager.Apply(config, game, enable: true);
        Assert.Equal("dxvk", File.ReadAllText(Path.Combine(game, "d3d9.dll")));
        Assert.Equal("stock", File.ReadAllText(Path.Combine(game, "d3d9.dll.original")));

        // Disabling restores the stock dll and deletes the backup.
        DxvkManager.Apply(config, game, enable: false);
        Assert.Equal("stock", File.ReadAllText(Path.Combine(game, "d3d9.dll")));
        Assert.False(File.Exists(Path.Combine(game, "d3d9.dll.original")));

        File.Delete(config.DxvkDllPath);
        // Once the configured DXVK dll is gone, enabling throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => DxvkManager.Apply(config, game, enable: true));
    }
}
