namespace SWGLauncher.Models;

/// <summary>
/// A patch-manifest.json, as the patch server and the launcher's update folder publish it:
/// <c>{"files":[{"path":"data/x.tre","sha256":"&lt;hex&gt;","size":123}]}</c>.
/// </summary>
public sealed class PatchManifest
{
    public List<PatchFile> Files { get; set; } = new();
}

/// <summary>One file of a manifest: its path under the target folder, its SHA-256 in hex and its size in bytes.</summary>
public sealed class PatchFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
