using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class ClientInstallerTests
{
    [Fact]
    public async Task CopyClient_CopiesTheTreeAndASecondRunCopiesNothing()
    {
        using var dir = new TempDir();
        dir.Write("from/bottom.tre", "tree");
        dir.Write("from/sub/data.tre", "data");
        string from = dir.Folder("from"), to = dir.Folder("to");

        await ClientInstaller.CopyClientAsync(from, to, new Reports(), TestContext.Current.CancellationToken);
        Assert.Equal("data", File.ReadAllText(Path.Combine(to, "sub", "data.tre")));

        // The same size counts as copied, so a changed copy of it shows that nothing was copied again.
        File.WriteAllText(Path.Combine(to, "bottom.tre"), "TREE");
        var reports = new Reports();
        await ClientInstaller.CopyClientAsync(from, to, reports, TestContext.Current.CancellationToken);
        Assert.Equal("TREE", File.ReadAllText(Path.Combine(to, "bottom.tre")));
        // The last report still reaches 100 when nothing needed copying.
        Assert.Equal(100, reports.All[^1].Percent);
    }

    [Fact]
    public void IsSameOrNested_TellsANestedFolderFromASiblingWithTheSamePrefix()
    {
        string games = Path.Combine(Path.GetTempPath(), "Games");
        Assert.True(ClientInstaller.IsSameOrNested(Path.Combine(games, "SWG"), Path.Combine(games, "SWG", "sub")));
        // The order of the two folders doesn't matter.
        Assert.True(ClientInstaller.IsSameOrNested(Path.Combine(games, "SWG", "sub"), Path.Combine(games, "SWG")));
        // SWG2 shares SWG's text as a prefix but is a sibling, not a nested folder.
        Assert.False(ClientInstaller.IsSameOrNested(Path.Combine(games, "SWG"), Path.Combine(games, "SWG2")));
    }
}
