using System.Globalization;
using System.IO;
using System.Text;
using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Writes the SWGEmu client overrides from the current launcher settings on every launch:
/// the login config's login server and camera zoom, the options file's display, audio and
/// texture settings, and the patch config's search trees, and makes sure the main config
/// includes the options and patch files.
/// </summary>
public static class ClientConfigWriter
{
    /// <summary>
    /// Login keys stripped from the game folder's .cfg files (every file but the login
    /// config itself when writing the login name).
    /// </summary>
    private static readonly string[] LoginKeys = ["loginClientID", "loginClientPassword", "autoConnectToLoginServer"];

    /// <summary>The legacy auto-login file, emptied on sight so nothing reads it back.</summary>
    private const string LegacyAutoLoginCfgFile = "launcher_login.cfg";

    public static void Write(LauncherConfig config, UserSettings settings, IReadOnlyList<string> patchFiles)
    {
        var root = settings.GameFolder;

        // Order matters: the login and options files are written before the main config's includes
        // are checked, so a missing main config only throws after those writes.
        WriteLoginConfig(config, settings);

        WriteOptionsConfig(config, settings);

        var patchCfgPath = Path.Combine(root, config.PatchCfgFile);
        // With a null list the patch file is left as it is. It is only created, empty, when it is
        // missing, so the include below points at a real file.
        if (patchFiles != null)
        {
            // A return of 0 means no .tre was numbered, so the other .cfg files are left alone.
            var priority = WritePatchConfig(config, patchCfgPath, patchFiles);
            if (priority > 0)
            {
                RaiseMaxSearchPriority(config, root, priority);
            }
        }
        else if (!File.Exists(patchCfgPath))
        {
            File.WriteAllText(patchCfgPath, "");
        }

        var mainCfgPath = Path.Combine(root, config.MainCfgFile);
        // The includes come last. EnsureInclude throws FileNotFoundException when the main config
        // is missing.
        EnsureInclude(mainCfgPath, config.OptionsCfgFile);
        EnsureInclude(mainCfgPath, config.PatchCfgFile);
    }

    /// <summary>
    /// Points the login config at the configured login server and sets the camera-zoom
    /// ceiling (clamped to 1-10).
    /// </summary>
    private static void WriteLoginConfig(LauncherConfig config, UserSettings settings)
    {
        var cfgPath = Path.Combine(settings.GameFolder, config.LoginCfgFile);
        var lines = File.Exists(cfgPath)
            ? File.ReadAllLines(cfgPath).ToList()
            : new List<string>();
        // Zoom is held to 1..10 and formatted with up to two decimals in the invariant culture, so
        // 3.5 is written as "3.5" in every locale.
        var zoom = Math.Clamp(settings.CameraZoom, 1, 10);
        SetIniValue(lines, "ClientGame", "loginServerAddress0", config.LoginAddress);
        SetIniValue(lines, "ClientGame", "loginServerPort0", config.LoginPort.ToString(CultureInfo.InvariantCulture));
        SetIniValue(lines, "ClientGame", "freeChaseCameraMaximumZoom", zoom.ToString("0.##", CultureInfo.InvariantCulture));
        File.WriteAllLines(cfgPath, lines);
    }

    /// <summary>
    /// Rewrites the options file from the launcher settings on every launch. Every game
    /// setting the launcher owns goes through <see cref="AddOption"/> into one ordered set of
    /// sections, which is then written to the configured options file name. A leftover
    /// launcher_options.cfg under the old name is emptied.
    /// </summary>
    private static void WriteOptionsConfig(LauncherConfig config, UserSettings s)
    {
        // The table is rebuilt on every launch, so settings that are switched back on drop out of
        // the file rather than lingering.
        var table = new SectionTable { Sections = new() };

        // --- game settings (ClientAudio) ---
        if (!s.SoundEnabled)
        {
            // With sound off, the speaker setup is ignored entirely.
            AddOption("ClientAudio", "disableMiles=1", ref table);
        }
        else if (!string.IsNullOrWhiteSpace(s.SpeakerSetup))
        {
            AddOption("ClientAudio", $"soundProvider=\"{Clean(s.SpeakerSetup)}\"", ref table);
        }

        // --- game settings (ClientDirectInput) ---
        AddOption("ClientDirectInput", "useJoystick=" + Flag(s.Joystick), ref table);
        // Force feedback is written as 0 whenever the joystick is off, whatever its own setting.
        AddOption("ClientDirectInput", "enableForceFeedback=" + Flag(s.Joystick && s.ForceFeedback), ref table);

        // Any value other than 1, including 0, adds the multi-instance switch.
        if (config.MaxClientInstances != 1)
        {
            AddOption("SwgClient", "allowMultipleInstances=true", ref table); // the client's own switch to lift its single-instance guard
        }

        if (s.SkipIntro)
        {
            AddOption("ClientGame", "skipIntro=1", ref table);
        }

        if (!s.WorldPreload)
        {
            AddOption("ClientGame", "preloadWorldSnapshot=0", ref table);
        }

        // --- game settings (ClientGraphics): renderer ---
        AddOption("ClientGraphics", $"rasterMajor={(s.SafeRenderer ? 5 : 7)}", ref table);
        AddOption("ClientGraphics", "useSafeRenderer=" + Flag(s.SafeRenderer), ref table);

        // --- game settings (ClientGraphics / Direct3d9): resolution, refresh, vsync ---
        var width = s.ScreenWidth > 0 ? s.ScreenWidth : 1920;
        var height = s.ScreenHeight > 0 ? s.ScreenHeight : 1080;
        AddOption("ClientGraphics", $"screenWidth={width}", ref table);
        AddOption("ClientGraphics", $"screenHeight={height}", ref table);
        AddOption("ClientGraphics", "windowed=" + Flag(s.Windowed), ref table);
        // Borderless only applies in windowed mode, so fullscreen always writes 0.
        AddOption("ClientGraphics", "borderlessWindow=" + Flag(s.Windowed && s.Borderless), ref table);
        AddOption("ClientGraphics", "useHardwareMouseCursor=" + Flag(s.HardwareMouseCursor), ref table);
        if (s.LowDetailTextures)
        {
            AddOption("ClientGraphics", "discardHighestMipMapLevels=1", ref table);
            AddOption("ClientGraphics", "discardHighestNormalMipMapLevels=1", ref table);
        }

        if (!s.BumpMapping)
        {
            AddOption("ClientGraphics", "disableOptionTag=DOT3", ref table);
            AddOption("ClientTerrain", "dot3Terrain=0", ref table);
        }

        if (!s.MultiPassRendering)
        {
            AddOption("ClientGraphics", "disableOptionTag=HIQL", ref table);
        }

        if (!s.CharacterLod)
        {
            AddOption("ClientSkeletalAnimation", "lodManagerEnable=0", ref table);
        }

        if (!s.TextureBaking)
        {
            AddOption("ClientTextureRenderer", "disableTextureBaking=1", ref table);
        }

        if (!s.FastMouseCursor)
        {
            AddOption("ClientUserInterface", "alwaysSetMouseCursor=1", ref table);
        }

        if (!s.VSync)
        {
            AddOption("Direct3d9", "allowTearing=1", ref table);
        }

        if (s.RefreshRate > 0)
        {
            AddOption("Direct3d9", $"fullscreenRefreshRate={s.RefreshRate}", ref table);
        }

        // Any other value, including null, writes no shader caps and leaves the client's default.
        switch (s.ShaderVersion)
        {
            case "2.0":
                AddOption("Direct3d9", "maxVertexShaderVersion=0x0200", ref table);
                AddOption("Direct3d9", "maxPixelShaderVersion=0x0200", ref table);
                break;
            case "1.4":
                AddOption("Direct3d9", "maxVertexShaderVersion=0x0101", ref table);
                AddOption("Direct3d9", "maxPixelShaderVersion=0x0104", ref table);
                break;
            case "1.1":
                AddOption("Direct3d9", "maxVertexShaderVersion=0x0101", ref table);
                AddOption("Direct3d9", "maxPixelShaderVersion=0x0101", ref table);
                break;
            case "off": // fixed-function path
                AddOption("Direct3d9", "maxVertexShaderVersion=0", ref table);
                AddOption("Direct3d9", "maxPixelShaderVersion=0", ref table);
                break;
        }

        if (!s.AsyncLoader)
        {
            AddOption("SharedFile", "enableAsynchronousLoader=0", ref table);
        }

        // --- game settings (SharedFile / SharedUtility): asset loading and the file cache ---
        if (!s.FileCaching)
        {
            AddOption("SharedUtility", "disableFileCaching=1", ref table);
        }

        // Unknown or null cache names fall back to "large", so the path is always one of three
        // files.
        var cache = s.MemoryCache is "small" or "medium" or "large" ? s.MemoryCache : "large";
        AddOption("SharedUtility", "cache=misc/cache_" + cache + ".iff", ref table);

        // Written to the options file name exactly as configured.
        var sb = new StringBuilder();
        sb.AppendLine("# options.cfg - written by the launcher on every launch. Change these in the launcher's Settings.");
        // Sections are written in order of first mention, and their lines in the order they were
        // added.
        foreach (var (section, lines) in table.Sections)
        {
            sb.AppendLine();
            sb.AppendLine($"[{section}]");
            foreach (var line in lines)
            {
                sb.AppendLine("\t" + line);
            }
        }
        File.WriteAllText(Path.Combine(s.GameFolder, config.OptionsCfgFile), sb.ToString());

        // Launchers predating this file wrote the previous name; an emptied launcher_options.cfg
        // is a harmless leftover include if a user ever points back at it.
        var stale = Path.Combine(s.GameFolder, "launcher_options.cfg");
        // The old file is left alone when it is the configured name, because it was just written
        // above.
        if (!config.OptionsCfgFile.Equals("launcher_options.cfg", StringComparison.OrdinalIgnoreCase)
            && File.Exists(stale))
        {
            File.WriteAllText(stale, "");
        }
    }

    /// <summary>Adds section/line to the running options config, creating the section on first mention.</summary>
    private static void AddOption(string section, string line, ref SectionTable table)
    {
        // Because the tuple is a value type, a missing section comes back as default with Lines
        // null. The list itself is a shared reference, so Add below reaches the stored entry.
        var entry = table.Sections.FirstOrDefault(x => x.Section == section);
        if (entry.Lines is null)
        {
            entry = (section, new List<string>());
            table.Sections.Add(entry);
        }
        entry.Lines.Add(line);
    }

    /// <summary>Running options config for this launch, ordered sections of key=value lines.</summary>
    private struct SectionTable
    {
        public List<(string Section, List<string> Lines)> Sections;
    }

    /// <summary>
    /// Writes the saved login name into the login config as loginClientID. First strips the
    /// login keys from every other .cfg in the game folder and the password and auto-connect
    /// keys from the login config itself; with no name, only the stripping is done.
    /// </summary>
    public static void WriteLoginName(LauncherConfig config, string gameFolder, string? username)
    {
        // Other .cfg files lose all three login keys, so no later include can override the name
        // written here.
        RemoveLoginKeys(config, gameFolder, includeLoginCfg: false);
        var cfgPath = Path.Combine(gameFolder, config.LoginCfgFile);
        var lines = File.Exists(cfgPath)
            ? File.ReadAllLines(cfgPath).ToList()
            : new List<string>();
        RemoveIniKeys(lines, "loginClientPassword", "autoConnectToLoginServer");
        if (!string.IsNullOrEmpty(username))
        {
            // Newlines are removed from the name so it can't start a new key line.
            SetIniValue(lines, "ClientGame", "loginClientID", CleanLine(username));
        }
        File.WriteAllLines(cfgPath, lines);
    }

    /// <summary>Strips the password and auto-connect keys from the login config and empties the legacy auto-login file, leaving the rest of the login config intact.</summary>
    public static void RemoveSavedPassword(LauncherConfig config, string gameFolder)
    {
        var cfgPath = Path.Combine(gameFolder, config.LoginCfgFile);
        if (File.Exists(cfgPath))
        {
            var lines = File.ReadAllLines(cfgPath).ToList();
            // The file is only rewritten when a key was actually removed.
            if (RemoveIniKeys(lines, "loginClientPassword", "autoConnectToLoginServer"))
            {
                File.WriteAllLines(cfgPath, lines);
            }
        }

        var legacy = Path.Combine(gameFolder, LegacyAutoLoginCfgFile);
        if (File.Exists(legacy))
        {
            File.WriteAllText(legacy, ""); // emptied so a leaked password can't linger
        }
    }

    /// <summary>Removes the login key lines from every *.cfg in gameFolder, skipping the login config unless includeLoginCfg is set.</summary>
    private static void RemoveLoginKeys(LauncherConfig config, string gameFolder, bool includeLoginCfg)
    {
        foreach (var path in Directory.EnumerateFiles(gameFolder, "*.cfg"))
        {
            if (!includeLoginCfg && Path.GetFileName(path).Equals(config.LoginCfgFile, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var lines = File.ReadAllLines(path).ToList();
            // Files without login keys are not rewritten, so their timestamps and line endings
            // stay as they were.
            if (RemoveIniKeys(lines, LoginKeys))
            {
                File.WriteAllLines(path, lines);
            }
        }
    }

    /// <summary>Removes every line that sets one of the given keys (case-insensitive); true when any line was removed.</summary>
    private static bool RemoveIniKeys(List<string> lines, params string[] keys)
        => lines.RemoveAll(line =>
        {
            var trimmed = line.Trim();
            var eq = trimmed.IndexOf('=');
            // A line counts only when the '=' is past position 0, so ".include" lines and "=x"
            // never match. Comment lines with an '=' can still match.
            return eq > 0 && keys.Any(k => trimmed[..eq].Trim().Equals(k, StringComparison.OrdinalIgnoreCase));
        }) > 0;

    /// <summary>Strips CR/LF/surrounding space from a config value so an embedded newline can't forge a key.</summary>
    private static string CleanLine(string value)
        => value.Replace("\r", "").Replace("\n", "").Trim();

    /// <summary>Formats a boolean for the client's config files (0/1).</summary>
    private static string Flag(bool value) => value ? "1" : "0";

    /// <summary>Strips quotes and line breaks so a value can't split or escape its config line.</summary>
    private static string Clean(string value)
        => value.Replace("\"", "").Replace("\r", "").Replace("\n", "").Trim();

    /// <summary>
    /// Writes the patch config: a [SharedFile] block with one searchTree_00_n entry per
    /// patch .tre, numbered up from PatchSearchPriority, plus a maxSearchPriority line.
    /// Returns the highest priority used (0 for none), which
    /// <see cref="RaiseMaxSearchPriority"/> uses to make the block effective. When no .tre
    /// came down and no override is configured, the file is written out empty.
    /// </summary>
    private static int WritePatchConfig(LauncherConfig config, string path, IReadOnlyList<string> patchFiles)
    {
        var highest = 0;
        // Only .tre entries are kept, with backslashes turned into forward slashes. Order is
        // preserved, so a later file gets the higher priority.
        var trees = patchFiles.Where(p => p.EndsWith(".tre", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Replace('\\', '/'))
            .ToList();
        var sb = new StringBuilder();
        // The block is also written with no .tre when a maxSearchPriority override is configured.
        if (trees.Count > 0 || config.MaxSearchPriority is not null)
        {
            sb.AppendLine("[SharedFile]");
            // For example, priority 20 with 3 trees gives searchTree_00_20..22 and a default max
            // of 22. A configured override wins when it is higher.
            var defaultMax = config.PatchSearchPriority + trees.Count - 1;
            var needed = Math.Max(config.MaxSearchPriority ?? 0, trees.Count > 0 ? defaultMax : 0);
            // No maxSearchPriority line is written when both the override and the tree count come
            // to 0.
            if (needed > 0)
            {
                sb.AppendLine($"maxSearchPriority={needed}");
            }
            var priority = config.PatchSearchPriority;
            foreach (var tre in trees)
            {
                highest = priority;
                // The post-increment writes the current priority and then advances it. highest
                // ends as the last value used.
                sb.AppendLine($"searchTree_00_{priority++}={tre}");
            }
        }
        File.WriteAllText(path, sb.ToString());
        return highest;
    }
    
    /// <summary>
    /// Raises every game-folder .cfg's maxSearchPriority= to at least <paramref name="needed"/>
    /// (or the configured override, if higher); a value that doesn't parse is replaced too,
    /// so the patch trees' priorities stay under the ceiling.
    /// </summary>
    private static void RaiseMaxSearchPriority(LauncherConfig config, string gameFolder, int needed)
    {
        // The override can only raise the ceiling, never lower it under the trees.
        needed = Math.Max(needed, config.MaxSearchPriority ?? 0);
        foreach (var path in Directory.EnumerateFiles(gameFolder, "*.cfg"))
        {
            var lines = File.ReadAllLines(path);
            var changed = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                var eq = trimmed.IndexOf('=');
                // Values that are already high enough are kept, so a larger ceiling set elsewhere
                // survives.
                if (eq > 0 && trimmed[..eq].Trim().Equals("maxSearchPriority", StringComparison.OrdinalIgnoreCase)
                    && (!int.TryParse(trimmed[(eq + 1)..].Trim(), out var current) || current < needed))
                {
                    // The line's original leading whitespace is kept.
                    var indent = lines[i][..^lines[i].TrimStart().Length];
                    lines[i] = $"{indent}maxSearchPriority={needed}";
                    changed = true;
                }
            }
            if (changed)
            {
                File.WriteAllLines(path, lines);
            }
        }
    }

    private static void EnsureInclude(string mainCfgPath, string includeFile)
    {
        if (!File.Exists(mainCfgPath))
        {
            throw new FileNotFoundException($"Could not find {Path.GetFileName(mainCfgPath)} in the game folder. Try reinstalling from your game folder.", mainCfgPath);
        }

        var includeLine = $".include \"{includeFile}\"";
        var content = File.ReadAllText(mainCfgPath);
        // A case-insensitive substring match, so an existing include, even one inside a comment,
        // stops a duplicate.
        if (content.Contains(includeLine, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A missing final newline is added first so the include doesn't join the last line.
        if (content.Length > 0 && !content.EndsWith('\n'))
        {
            content += Environment.NewLine;
        }
        File.WriteAllText(mainCfgPath, content + includeLine + Environment.NewLine);
    }

    /// <summary>
    /// Adds or updates key in section, creating the section if needed. Other lines are kept
    /// untouched.
    /// </summary>
    private static void SetIniValue(List<string> lines, string section, string key, string value)
    {
        // Only the first matching section header is used. Keys in a later duplicate section are
        // never updated.
        var start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            // A blank line separates a new section from existing text. An empty file gets no
            // leading blank line.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
            {
                lines.Add("");
            }
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
            return;
        }
        var insert = start + 1;
        while (insert < lines.Count)
        {
            var trimmed = lines[insert].Trim();
            if (trimmed.StartsWith('['))
            {
                break;
            }
            var eq = trimmed.IndexOf('=');
            if (eq > 0 && trimmed[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // The first match is replaced in place with its indent dropped. Later duplicates
                // in the same section are left.
                lines[insert] = key + "=" + value;
                return;
            }
            insert++;
        }
        // A missing key goes at the end of its section, just before the next header or at the end
        // of the file.
        lines.Insert(insert, key + "=" + value);
    }
}
