using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SWGLauncher.Models;
using StubServer;

namespace SWGLauncher.Tests;

/// <summary>A folder under the temp folder, removed when the test ends.</summary>
public sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("swglauncher-").FullName;

    /// <summary>The full path of <paramref name="relative"/>, its folder made.</summary>
    public string this[string relative]
    {
        get
        {
            string full = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            return full;
        }
    }

    /// <summary>Makes the folder <paramref name="relative"/> and returns its full path.</summary>
    public string Folder(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

    /// <summary>Writes a file and returns its full path.</summary>
    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    /// <summary>Writes a file and returns its full path.</summary>
    public string Write(string relative, byte[] contents)
    {
        string full = this[relative];
        File.WriteAllBytes(full, contents);
        return full;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>The stand-in server of stubs/, started in-process on a free loopback port.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication app;

    private StandIn(WebApplication app) => this.app = app;

    /// <summary>The server's base address, ending in a slash.</summary>
    public string Url => app.Urls.First() + "/";

    public static async Task<StandIn> StartAsync(string folder)
    {
        var app = StandInServer.Build(folder, ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StandIn(app);
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}

/// <summary>Keeps every report, so a test can read the last one.</summary>
public sealed class Reports : IProgress<ProgressInfo>
{
    public List<ProgressInfo> All { get; } = [];

    public void Report(ProgressInfo value) => All.Add(value);
}

public static class TestFiles
{
    public const int FrameRateValueOffset = 4438;

    /// <summary>
    /// The smallest exe that ExePatcher reads: an MZ header pointing at a PE signature, and, when
    /// <paramref name="frameRateSite"/> is set, the stock client's byte runs around a 30 fps cap.
    /// </summary>
    public static byte[] Exe(bool frameRateSite = true)
    {
        var exe = new byte[frameRateSite ? 4500 : 128];
        exe[0] = (byte)'M';
        exe[1] = (byte)'Z';
        BitConverter.GetBytes(0x40).CopyTo(exe, 0x3C);
        "PE\0\0"u8.CopyTo(exe.AsSpan(0x40));
        if (frameRateSite)
        {
            new byte[] { 0xC6, 0x85, 0x7D, 0xFF, 0xFF, 0xFF, 0x01, 0xC7, 0x45, 0x94 }.CopyTo(exe, FrameRateValueOffset - 10);
            BitConverter.GetBytes(30f).CopyTo(exe, FrameRateValueOffset);
            new byte[] { 0xC6, 0x45, 0x98, 0x01 }.CopyTo(exe, FrameRateValueOffset + 4);
        }
        return exe;
    }

    /// <summary>Writes a patch-manifest.json that lists these files with these contents.</summary>
    public static string Manifest(TempDir dir, string path, params (string Path, string Text)[] files)
    {
        var manifest = new PatchManifest
        {
            Files = files.Select(f => new PatchFile
            {
                Path = f.Path,
                Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Text))),
                Size = Encoding.UTF8.GetByteCount(f.Text),
            }).ToList(),
        };
        return dir.Write(path, JsonSerializer.Serialize(manifest, LauncherConfig.JsonOptions));
    }

    /// <summary>The Characteristics word of <see cref="Exe"/>'s file header.</summary>
    public static ushort Characteristics(string path) => BitConverter.ToUInt16(File.ReadAllBytes(path), 0x40 + 4 + 18);
}
