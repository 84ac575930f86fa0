/*
 * Checks ExePatcher on the small exe images that TestFiles.Exe builds. The setters edit the file
 * in place, return whether they changed it and keep the stock bytes once in a .original copy.
 * WithStockFrameRate and WithLargeAddressAwareFlipped work on byte arrays without touching disk,
 * which lets a test undo both edits and compare with the stock image.
 */
using SWGLauncher.Services;

namespace SWGLauncher.Tests;

public class ExePatcherTests
{
    [Fact]
    public void LargeAddressAware_IsSetAndClearedAndTheStockExeIsKeptOnce()
    {
        using var dir = new TempDir();
        byte[] stock = TestFiles.Exe();
        string exe = dir.Write("client.exe", stock);

        // 0x0020 is the PE large-address-aware flag in the Characteristics word; the setter
        // returns true only when the flag actually changes, so setting it a second time returns
        // false.
        Assert.True(ExePatcher.SetLargeAddressAware(exe, true));
        Assert.Equal(0x0020, TestFiles.Characteristics(exe) & 0x0020);
        Assert.False(ExePatcher.SetLargeAddressAware(exe, true));
        Assert.True(ExePatcher.SetLargeAddressAware(exe, false));
        Assert.Equal(0, TestFiles.Characteristics(exe) & 0x0020);
        // The backup still holds the stock bytes after the flag was set and then cleared, so it is
        // written once and never refreshed from an edited file.
        Assert.Equal(stock, File.ReadAllBytes(exe + ".original"));
    }

    [Fact]
    public void FrameRateLimit_IsWrittenAtItsSiteAndBothEditsCanBeUndone()
    {
        using var dir = new TempDir();
        byte[] stock = TestFiles.Exe();
        string exe = dir.Write("client.exe", stock);

        Assert.True(ExePatcher.SetFrameRateLimit(exe, 60f));
        ExePatcher.SetLargeAddressAware(exe, true);

        byte[] edited = File.ReadAllBytes(exe);
        // The cap is a float at offset 4438, where the stock image holds 30.
        Assert.Equal(60f, BitConverter.ToSingle(edited, TestFiles.FrameRateValueOffset));
        // Undoing both edits in memory gives back the stock image byte for byte, so neither edit
        // touched other bytes.
        Assert.Equal(stock, ExePatcher.WithLargeAddressAwareFlipped(ExePatcher.WithStockFrameRate(edited)));
        Assert.Equal(stock, File.ReadAllBytes(exe + ".original"));
    }

    [Fact]
    public void AnExeWithoutTheSite_IsLeftAlone()
    {
        using var dir = new TempDir();
        byte[] other = TestFiles.Exe(frameRateSite: false);
        string exe = dir.Write("client.exe", other);

        Assert.False(ExePatcher.SetFrameRateLimit(exe, 60f));
        Assert.Equal(other, File.ReadAllBytes(exe));
        Assert.False(File.Exists(exe + ".original"));
        // With no frame-rate site the same array instance is returned, not a copy.
        Assert.Same(other, ExePatcher.WithStockFrameRate(other));
        // Three bytes cannot hold the headers, so the result is null rather than an exception.
        Assert.Null(ExePatcher.WithLargeAddressAwareFlipped([1, 2, 3]));
        File.WriteAllText(exe, "not a program");
        // From a file, though, a missing header throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ExePatcher.SetLargeAddressAware(exe, true));
    }
}
