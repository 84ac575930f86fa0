using System.Text.Json;
using SWGLauncher.Services;

namespace SWGLauncher.Models;

/// <summary>
/// The player's settings, kept in the local application data folder. Each default is what the
/// game does on its own, so a new player's client runs as it ships.
/// </summary>
public sealed class UserSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWGLauncher", "settings.json");

    public string GameFolder { get; set; } = "";
    /// <summary>The login name written into the login config.</summary>
    public string? Username { get; set; }

    public double CameraZoom { get; set; } = 1;
    public bool SoundEnabled { get; set; } = true;
    /// <summary>The client's sound provider; empty leaves the client's choice.</summary>
    public string SpeakerSetup { get; set; } = "";
    public bool Joystick { get; set; }
    public bool ForceFeedback { get; set; }
    public bool SkipIntro { get; set; }
    public bool WorldPreload { get; set; } = true;
    public bool SafeRenderer { get; set; }
    /// <summary>0 writes the client's 1920 x 1080.</summary>
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public bool Windowed { get; set; }
    public bool Borderless { get; set; }
    public bool HardwareMouseCursor { get; set; } = true;
    public bool LowDetailTextures { get; set; }
    public bool BumpMapping { get; set; } = true;
    public bool MultiPassRendering { get; set; } = true;
    public bool CharacterLod { get; set; } = true;
    public bool TextureBaking { get; set; } = true;
    public bool FastMouseCursor { get; set; } = true;
    public bool VSync { get; set; } = true;
    /// <summary>0 leaves the refresh rate to the client.</summary>
    public int RefreshRate { get; set; }
    /// <summary>"2.0", "1.4", "1.1" or "off"; anything else leaves the client's shaders.</summary>
    public string? ShaderVersion { get; set; }
    public bool AsyncLoader { get; set; } = true;
    public bool FileCaching { get; set; } = true;
    /// <summary>"small", "medium" or "large".</summary>
    public string MemoryCache { get; set; } = "large";

    /// <summary>Render through DXVK (Vulkan) instead of Direct3D 9.</summary>
    public bool Vulkan { get; set; }
    public bool LargeAddressAware { get; set; }
    public float FrameRateLimit { get; set; } = ExePatcher.StockFrameRateLimit;

    /// <summary>The saved settings; a missing or unreadable file gives the defaults.</summary>
    public static UserSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath), LauncherConfig.JsonOptions) ?? new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, LauncherConfig.JsonOptions));
    }
}
