/*
 * Checks GameLauncher.Start and RunningCount. A missing client makes Start throw. A shell script
 * that sleeps 30 seconds stands in for the client, and RunningCount finds it by process name.
 */
using System.Diagnostics;
using SWGLauncher.Models;
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class GameLauncherTests
{
    [Fact]
    public void Start_WithoutTheClient_Throws()
    {
        using var game = new TempDir();
        // The temp folder is empty, so the default config's client cannot be found.
        Assert.Throws<FileNotFoundException>(() => GameLauncher.Start(new LauncherConfig(), game.Root));
    }

    [Fact]
    public async Task Start_RunsTheClientAndRunningCountCountsIt()
    {
        // Linux keeps an extension in a process name, so the stand-in client has none.
        var config = new LauncherConfig { ClientExe = "swgclienttest" };
        using var game = new TempDir();
        string client = game.Write(config.ClientExe, "#!/bin/sh\nsleep 30\n");
        // The script needs the owner execute bit to be started as a process.
        File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Zero before the start shows the count is not picking up some other process.
        Assert.Equal(0, GameLauncher.RunningCount(config));

        GameLauncher.Start(config, game.Root);
        try
        {
            // The process may not show up at once, so this polls every 100 ms, up to 50 times,
            // about five seconds.
            for (int i = 0; i < 50 && GameLauncher.RunningCount(config) == 0; i++)
            {
                await Task.Delay(100, TestContext.Current.CancellationToken);
            }
            Assert.Equal(1, GameLauncher.RunningCount(config));
        }
        finally
        {
            // The script would otherwise live for 30 seconds after the test, so every process with
            // that name is killed in the finally block.
            foreach (Process p in Process.GetProcessesByName(config.ClientExe))
            {
                p.Kill(entireProcessTree: true);
            }
        }
    }
}
