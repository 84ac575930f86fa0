/*
 * Checks how ClientLocator.Find picks a client folder under the folders that HOME gives. The test
 * points HOME at a temp folder holding SWGEmu and SWG, both with the required data files, and only
 * SWG with the exe. Find returns the SWG folder in the first field when nothing excludes it. When
 * the third argument lies inside SWG, SWG is skipped and SWGEmu comes back in the second field.
 */
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

/// <summary>The tests that change HOME, kept out of parallel runs.</summary>
[CollectionDefinition(nameof(HomeCollection), DisableParallelization = true)]
public class HomeCollection;

/// <summary>
/// HOME is process-wide, so this class joins a collection that xUnit runs with parallelization
/// disabled, and no other test sees the changed value.
/// </summary>
[Collection(nameof(HomeCollection))]
public class ClientLocatorTests
{
    [Fact]
    public void Find_PrefersAReadyClientAndSkipsTheExcludedFolder()
    {
        using var home = new TempDir();
        string[] required = ["bottom.tre", "data_other_00.tre"];
        foreach (string file in required)
        {
            home.Write(Path.Combine("SWGEmu", file), "game");
            home.Write(Path.Combine("SWG", file), "game");
        }
        // Only SWG gets the exe, so SWG is the ready client and SWGEmu only has the data files.
        home.Write(Path.Combine("SWG", "SWGEmu.exe"), "client");
        string partial = Path.Combine(home.Root, "SWGEmu"), ready = Path.Combine(home.Root, "SWG");

        // The old HOME is saved here and put back in the finally block even if an assertion fails;
        // a null value there removes the variable again.
        string? before = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home.Root);
        try
        {
            // On Linux the scan looks under the folders that HOME gives; SWGEmu is tried before SWG.
            Assert.Equal(new ClientLocator.Result(ready, null),
                ClientLocator.Find("SWGEmu.exe", required, home.Folder("install")));
            Assert.Equal(new ClientLocator.Result(null, partial),
                ClientLocator.Find("SWGEmu.exe", required, Path.Combine(ready, "inside")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", before);
        }
    }
}
