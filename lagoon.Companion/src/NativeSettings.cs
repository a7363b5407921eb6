/*
 * Maps launcher option values to and from a native game's own files: an INI config, a line-based
 * TOML mod state file and a keybinds INI. Read fills a snapshot with values parsed from those
 * files and a revision hash built from their bytes, related package manifests and shader presets.
 * ValidateSources rejects malformed files and selections the installed packages cannot back. Apply
 * re-reads the files and edits in memory only the options that differ from the current snapshot.
 * It then calls the caller's revision check and confirms every edited file still matches the bytes
 * it read. Only then does it commit each file by atomic replace, restoring the already written
 * ones if a later step throws.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;

internal static class NativeSettings
{
    /// <summary>
    /// Choice values are strings: EXP offers "1", "1.5" and "2" to "8" (Range(2, 7) yields 2
    /// through 8), while gold offers "1" to "8". A value of 1 means no reward feature is enabled at
    /// all.
    /// </summary>
    private static readonly OptionDefinition[] RewardOptions =
    [
        new("qol.exp-multiplier", "Quality of life", "EXP rewards", OptionKind.Choice, OptionValue.From("1"), "Enemy and boss rewards relative to the original game. Does not rewrite your existing EXP. Restart after Apply.", null, null, new[] { new ChoiceItem("1", "Original (1x)"), new ChoiceItem("1.5", "1.5x (previous EXP boost)") }.Concat(Enumerable.Range(2, 7).Select(n => new ChoiceItem(n.ToString(), n + "x"))).ToArray()),
        new("qol.gold-multiplier", "Quality of life", "Gold rewards", OptionKind.Choice, OptionValue.From("1"), "Enemy and boss gold only. Shop prices, purchases, quest rewards and saved gold are unchanged. Restart after Apply.", null, null, Enumerable.Range(1, 8).Select(n => new ChoiceItem(n.ToString(), n == 1 ? "Original (1x)" : n + "x")).ToArray())
    ];

    /// <summary>
    /// Lists every mod-state feature id a multiplier can map to. For "exp" that is exp_boost plus
    /// exp_2x through exp_8x, eight ids; for "gold" it is gold_2x through gold_8x, seven ids. No id
    /// stands for 1x.
    /// </summary>
    private static IEnumerable<string> RewardFeatures(string kind) => (kind == "exp" ? new[] { "exp_boost" } : Array.Empty<string>()).Concat(Enumerable.Range(2, 7).Select(n => $"{kind}_{n}x"));

    /// <summary>
    /// Example: kind "gold" with value "3" gives "gold_3x"; "1" gives null, meaning nothing should
    /// be enabled.
    /// </summary>
    private static string RewardFeature(string kind, string value) => value switch { "1" => null, "1.5" => "exp_boost", _ => kind + "_" + value + "x" };

    private static string ReadReward(Document mods, string kind)
    {
        // Feature returns null when no block exists and false when the block is disabled, so only
        // blocks explicitly enabled are counted.
        var enabled = RewardFeatures(kind).Where(id => mods.Feature(id) == true).ToArray();
        // Two enabled multipliers of one kind cannot be shown as a single choice, so the file is
        // rejected rather than one being picked.
        if (enabled.Length > 1) throw new InvalidDataException("Conflicting " + kind.ToUpperInvariant() + " reward multipliers. Select only one in native mod state.");
        // Reverses RewardFeature: none enabled gives "1", exp_boost gives "1.5", and "gold_4x"
        // splits to "4x" and trims to "4".
        return enabled.Length == 0 ? "1" : enabled[0] == "exp_boost" ? "1.5" : enabled[0].Split('_')[1].TrimEnd('x');
    }

    private static void ReadRewards(SettingsSnapshot snapshot, Document mods)
    {
        foreach (var kind in new[] { "exp", "gold" }) snapshot.Values["qol." + kind + "-multiplier"] = OptionValue.From(ReadReward(mods, kind));
    }

    /// <summary>
    /// Yields the feature ids that the chosen multipliers need, skipping 1x and absent keys;
    /// ValidateSources checks these against the package manifest's declared features.
    /// </summary>
    private static IEnumerable<string> SelectedRewardFeatures(IReadOnlyDictionary<string, JsonElement> values)
    {
        foreach (var kind in new[] { "exp", "gold" })
            if (values.TryGetValue("qol." + kind + "-multiplier", out var value) && RewardFeature(kind, value.GetString()!) is { } feature) yield return feature;
    }

    /// <summary>
    /// Edits the mod state only for a multiplier whose raw JSON differs from the snapshot. It turns
    /// off each enabled candidate and turns on the selected one, creating its block if needed.
    /// </summary>
    private static void ApplyRewards(SettingsSnapshot current, IReadOnlyDictionary<string, JsonElement> values, Document mods)
    {
        foreach (var kind in new[] { "exp", "gold" })
        {
            var key = "qol." + kind + "-multiplier";
            if (values[key].GetRawText() == current.Values[key].GetRawText()) continue;
            var selected = RewardFeature(kind, values[key].GetString()!);
            foreach (var id in RewardFeatures(kind))
                if (mods.Feature(id) == true || id == selected) mods.SetFeature(id, id == selected);
        }
    }

    /// <summary>
    /// Key is the entry name in keybinds.ini's [player1] section; Default is used when that entry
    /// is absent.
    /// </summary>
    private sealed record KeyboardBinding(string Key, string Label, string Default);

    /// <summary>
    /// Ties an option id to the section and key that hold its value in config.ini.
    /// </summary>
    private sealed record Field(string Id, string Section, string Key, OptionDefinition Option);

    /// <summary>
    /// Stores the hotkey in config.ini's [KeyMap] under the given key. The option id lowercases
    /// that key, for example "PauseDimmed" becomes "hotkey.pausedimmed". An empty help string falls
    /// back to the shared text.
    /// </summary>
    private static Field Hotkey(string key, string label, string fallback, string help = "") =>
        new("hotkey." + key.ToLowerInvariant(), "KeyMap", key, new("hotkey." + key.ToLowerInvariant(), "Hotkeys", label,
            OptionKind.Text, OptionValue.From(fallback), help.Length > 0 ? help : "Use an SDL key name, optionally Ctrl+, Alt+ or Shift+. None disables it. Apply and restart."));

    /// <summary>
    /// keybinds.ini is expected in the same directory as the engine path, not the config path.
    /// </summary>
    private static string KeybindsPath(IReadOnlyDictionary<string, JsonElement> values) => Path.Combine(Path.GetDirectoryName(values["engine.path"].GetString()!)!, "keybinds.ini");

    private static void ReadInput(SettingsSnapshot snapshot, Document ini, Document keys)
    {
        // Absent [KeyMap] entries take each hotkey's default, so every hotkey id always gets a
        // value.
        foreach (var hotkey in Hotkeys)
            snapshot.Values[hotkey.Id] = OptionValue.From(ini.IniValue("KeyMap", hotkey.Key) ?? hotkey.Option.DefaultValue.GetString()!);
        foreach (var binding in KeyboardBindings)
            snapshot.Values["keyboard." + binding.Key] = OptionValue.From(keys.IniValue("player1", binding.Key) ?? binding.Default);
        // The pad mapping is one comma-separated value. Each trimmed entry is matched by position
        // to PadKeys, and PadDefaults is used when the entry is absent.
        var pad = ini.IniValue("GamepadMap", "Controls")?.Split(',').Select(x => x.Trim()).ToArray() ?? PadDefaults;
        // Example: "DpadUp, DpadDown" has two entries instead of twelve and is rejected, not
        // padded.
        if (pad.Length != PadKeys.Length) throw new InvalidDataException("Native controller Controls must contain twelve assignments.");
        for (var i = 0; i < PadKeys.Length; i++) snapshot.Values["pad." + PadKeys[i]] = OptionValue.From(pad[i]);
    }

    /// <summary>
    /// Checks only input options present in values.
    /// </summary>
    private static void ValidateInput(IReadOnlyDictionary<string, JsonElement> values)
    {
        foreach (var option in InputOptions)
        {
            if (!values.TryGetValue(option.Id, out var value)) continue;
            var text = value.GetString() ?? "";
            // Line breaks and other control characters, quotes, comment characters and brackets
            // are rejected. Each value is written bare after "key = ", and on reading StripComment
            // would cut it at an unquoted '#' or ';'.
            if (text.Length > 320 || text.Any(c => char.IsControl(c) || c is '"' or '#' or ';' or '[' or ']'))
                throw new InvalidDataException("Invalid binding for " + option.Label + ". Use a single line of native key names.");
        }
    }

    private static void ApplyInput(SettingsSnapshot current, IReadOnlyDictionary<string, JsonElement> values, Document ini, Document keys)
    {
        // Only changed bindings are written, so untouched entries keep their exact original text
        // and any inline comments.
        foreach (var hotkey in Hotkeys)
            if (values[hotkey.Id].GetRawText() != current.Values[hotkey.Id].GetRawText())
                ini.SetIni("KeyMap", hotkey.Key, values[hotkey.Id].GetString()!);
        foreach (var binding in KeyboardBindings)
        {
            var id = "keyboard." + binding.Key;
            if (values[id].GetRawText() != current.Values[id].GetRawText())
                keys.SetIni("player1", binding.Key, values[id].GetString()!);
        }
        // The twelve pad assignments share one INI value, so any single change rewrites the whole
        // list in PadKeys order, joined with ", ".
        if (PadKeys.Any(key => values["pad." + key].GetRawText() != current.Values["pad." + key].GetRawText()))
            ini.SetIni("GamepadMap", "Controls", string.Join(", ", PadKeys.Select(key => values["pad." + key].GetString())));
    }

    /// <summary>
    /// Each entry is key in [player1], label, then default key name.
    /// </summary>
    private static readonly KeyboardBinding[] KeyboardBindings =
    [
        new("a", "A", "X"), new("b", "B / sword", "Z"), new("x", "X / talk", "S"), new("y", "Y", "A"),
        new("l", "L", "C"), new("r", "R / magic", "V"), new("start", "Start / menu", "Return"),
        new("select", "Select", "Right Shift"), new("up", "Up", "Up"), new("down", "Down", "Down"),
        new("left", "Left", "Left"), new("right", "Right", "Right")
    ];

    /// <summary>
    /// Hotkey keys and defaults; the Load and Save defaults expand to "F1, F2, …, F10" and
    /// "Shift+F1, …, Shift+F10".
    /// </summary>
    private static readonly Field[] Hotkeys =
    [
        Hotkey("Fullscreen", "Fullscreen", "Alt+Return"),
        Hotkey("Reset", "Reset game", "Ctrl+r"), Hotkey("Pause", "Pause", "Shift+p"),
        Hotkey("PauseDimmed", "Pause with dimmed picture", "p"), Hotkey("Turbo", "Fast forward (hold)", "Tab"),
        Hotkey("WindowBigger", "Increase window scale", "Ctrl+Up"), Hotkey("WindowSmaller", "Decrease window scale", "Ctrl+Down"),
        Hotkey("VolumeUp", "Master volume up", "Keypad +"), Hotkey("VolumeDown", "Master volume down", "Keypad -"),
        Hotkey("DisplayPerf", "Performance display", "f"), Hotkey("ToggleRenderer", "Toggle renderer", "r"),
        Hotkey("ToggleWidescreen", "Toggle widescreen", "Alt+w"), Hotkey("SaveStateMenu", "Save-state browser", "F11"),
        Hotkey("Rewind", "Rewind", "F12"), Hotkey("Screenshot", "Screenshot", "None"),
        Hotkey("Load", "Load state slots 1–10", string.Join(", ", Enumerable.Range(1, 10).Select(n => "F" + n)),
            "Comma-separated keys for consecutive state slots. This is separate from the normal in-game save."),
        Hotkey("Save", "Save state slots 1–10", string.Join(", ", Enumerable.Range(1, 10).Select(n => "Shift+F" + n)),
            "Comma-separated keys for consecutive state slots. This is separate from the normal in-game save.")
    ];

    /// <summary>
    /// The order here fixes each button's position in the Controls list; PadDefaults pairs with it
    /// index by index, so "a" defaults to "B" and "b" to "A".
    /// </summary>
    private static readonly string[] PadKeys = ["up", "down", "left", "right", "select", "start", "a", "b", "x", "y", "l", "r"];
    private static readonly string[] PadDefaults = ["DpadUp", "DpadDown", "DpadLeft", "DpadRight", "Back", "Start", "B", "A", "Y", "X", "Lb", "Rb"];
    /// <summary>
    /// Every pad option offers this same set of choices.
    /// </summary>
    private static readonly string[] PadButtons = ["A", "B", "X", "Y", "Lb", "Rb", "Back", "Start", "L3", "R3", "DpadUp", "DpadDown", "DpadLeft", "DpadRight", "L1", "R1", "Guide"];
    /// <summary>
    /// Builds one choice option per PadKeys entry, for example id "pad.up" labelled "SNES UP" with
    /// default "DpadUp".
    /// </summary>
    private static readonly OptionDefinition[] PadOptions = PadKeys.Select((key, n) => new OptionDefinition("pad." + key, "Controller", "SNES " + key.ToUpperInvariant(), OptionKind.Choice,
        OptionValue.From(PadDefaults[n]), "Player one controller assignment. L2 opens the map, R2 opens settings, and R3 click/release cycles zoom. These controls are reserved; Select+R3 still opens rewind. Existing controller GUID selection is preserved.",
        null, null, PadButtons.Select(b => new ChoiceItem(b, b)).ToArray())).ToArray();
    /// <summary>
    /// Hotkeys first, then keyboard bindings, then pad options; ValidateInput and IsNative both
    /// rely on this combined list.
    /// </summary>
    private static readonly OptionDefinition[] InputOptions = Hotkeys.Select(h => h.Option).Concat(KeyboardBindings.Select(k => new OptionDefinition("keyboard." + k.Key, "Keyboard", k.Label, OptionKind.Text, OptionValue.From(k.Default), "SDL key name, e.g. Z, Return or Right Shift. None disables it. Apply and restart."))).Concat(PadOptions).ToArray();

    /// <summary>
    /// The options stored directly as config.ini keys. Read parses each one, ValidateSources
    /// range-checks it, and Apply writes it back only when changed. The first two entries stay
    /// ahead of Enhanced pixels in Options.
    /// </summary>
    private static readonly Field[] Fields =
    [
        new("video.fullscreen", "Graphics", "Fullscreen", new("video.fullscreen", "Display", "Window mode", OptionKind.Choice, OptionValue.From("0"),
            "Borderless fills your monitor without changing its resolution. Restart after Apply. For OBS, use Game Capture → Capture specific window → LagoonSNESRecomp.exe.",
            null, null, new[] { new ChoiceItem("0", "Windowed"), new ChoiceItem("1", "Borderless fullscreen"), new ChoiceItem("2", "Exclusive fullscreen") })),
        Integer("video.scale", "Display", "Window scale", "Graphics", "WindowScale", 3, 1, 6),
        new("video.presenter", "Graphics", "Renderer", new("video.presenter", "Display", "Graphics backend", OptionKind.Choice, OptionValue.From("auto"),
            "Auto uses D3D11 on Windows and OpenGL on Linux/macOS. D3D11 supports Enhanced pixels and OBS capture. Restart after Apply.",
            null, null, OperatingSystem.IsWindows()
                ? new[] { new ChoiceItem("auto", "Auto (D3D11)"), new ChoiceItem("direct3d11", "D3D11"), new ChoiceItem("opengl", "OpenGL"), new ChoiceItem("software", "Software (diagnostic)") }
                : new[] { new ChoiceItem("auto", "Auto"), new ChoiceItem("opengl", "OpenGL"), new ChoiceItem("software", "Software (diagnostic)") })),
        new("video.view-extent", "Lagoon", "ViewExtent", new("video.view-extent", "Display", "World zoom out", OptionKind.Choice, OptionValue.From("1"),
            "Requires widescreen. Apply before launching. During play, change it live in Options → Display → World zoom out, or use R3 release / Ctrl+Z. HUD and menus retain readable pixels; authored scenes keep their composition.",
            null, null, [new("1", "1x (original scale)"), new("1.25", "1.25x zoom out"), new("1.5", "1.5x zoom out")])),
        new("video.pixel-proportions", "Graphics", "DisplayAspect", new("video.pixel-proportions", "Display", "Pixel proportions", OptionKind.Choice, OptionValue.From("4:3"),
            "Square pixels keep original pixel widths equal to their heights. Original CRT proportions stretch pixels horizontally, as on a 4:3 television. Independent of widescreen aspect and world zoom. Restart after Apply.",
            null, null, [new("8:7", "Square pixels"), new("4:3", "Original CRT proportions")])),
        new("video.pixel-filter", "Lagoon", "PixelFilter", new("video.pixel-filter", "Display", "Enhanced pixel style", OptionKind.Choice, OptionValue.From("epx"),
            "Used when Enhanced pixels is enabled. EPX keeps a crisp retro look; MMPX refines diagonal and curved sprite edges without whole-image blur. HUD and extra menus stay sharp. Restart after Apply.",
            null, null, [new("epx", "EPX — crisp"), new("mmpx", "MMPX — refined")])),
        Boolean("video.vsync", "Display", "Vertical sync", "Graphics", "VSync", true),
        Boolean("video.widescreen", "Display", "Widescreen (experimental)", "Graphics", "Widescreen", false, "Expands the playable world to the selected aspect. Special visual states retain their original composition when the renderer cannot safely expand them."),
        new("video.wide-aspect", "Lagoon", "WideAspect", new("video.wide-aspect", "Display", "Widescreen aspect", OptionKind.Choice, OptionValue.From("16:9"),
            "Used when experimental widescreen is enabled. Window follows the current window or monitor dimensions.",
            null, null, [new("16:9", "16:9"), new("16:10", "16:10"), new("21:9", "21:9 ultrawide"), new("32:9", "32:9 super ultrawide"), new("window", "Follow window")])),
        Boolean("audio.enabled", "Audio", "Enable audio", "Sound", "EnableAudio", true),
        Integer("audio.volume", "Audio", "Master volume (%)", "Sound", "Volume", 100, 0, 100),
        Integer("audio.music-volume", "Audio", "X68000 music volume (%)", "Lagoon", "SoundtrackVolume", 100, 0, 100, "Music-only level for the optional X68000 soundtrack. Sound effects retain the master volume. In-game: R2 or Ctrl+comma opens volume settings."),
        new("input.source", "Controller", "SourceP1", new("input.source", "Input", "Player one input", OptionKind.Choice, OptionValue.From("3"), "Keyboard, controller, or both. The selected controller GUID is retained.", null, null, [new("3", "Keyboard and controller"), new("1", "Keyboard"), new("2", "Controller"), new("0", "Disabled")])),
        Boolean("input.gamepad", "Input", "Enable player one gamepad", "GamepadMap", "EnableGamepad1", true, "Uses the engine's existing button mapping and selected controller. Keyboard bindings stay unchanged."),
        Integer("input.deadzone", "Input", "Analog deadzone", "GamepadMap", "GamepadDeadzone", 3277, 0, 32767, "SDL axis units, 0–32767. Existing controller GUIDs and bindings are preserved.")
    ];

    /// <summary>
    /// When set, State looks for the mod state next to the config file instead of the engine, and
    /// BundledSoundtrackFolder returns its first candidate without checking it.
    /// </summary>
    internal static bool PreviewLayout { get; set; }

    /// <summary>
    /// Builds a config.ini boolean option; Apply writes it as "1" or "0".
    /// </summary>
    private static Field Boolean(string id, string page, string label, string section, string key, bool fallback, string help = "") =>
        new(id, section, key, new(id, page, label, OptionKind.Boolean, OptionValue.From(fallback), help));

    /// <summary>
    /// Builds a config.ini integer option with inclusive min and max passed through to the
    /// definition.
    /// </summary>
    private static Field Integer(string id, string page, string label, string section, string key, int fallback, int min, int max, string help = "") =>
        new(id, section, key, new(id, page, label, OptionKind.Integer, OptionValue.From(fallback), help, min, max));

    /// <summary>
    /// Boolean QoL feature ids in the lagoon.quality package; each appears to the launcher as
    /// "qol." plus the id.
    /// </summary>
    internal static readonly string[] Features =
        ["walk_speed", "start_hp", "camera_center", "sword_reach", "follower_speed", "recovery_time", "jump_hold", "magic_power"];

    /// <summary>
    /// Labels for feature ids; an unknown id is shown as itself.
    /// </summary>
    private static string FeatureLabel(string id) => id switch
    {
        "walk_speed" => "Walking speed: 5 pixels/frame",
        "start_hp" => "More forgiving opening",
        "camera_center" => "Immediate camera following",
        "sword_reach" => "Sword: 38-pixel reach + modest cleave",
        "follower_speed" => "Follower speed: 3 pixels/frame",
        "recovery_time" => "Eight extra protection frames",
        "exp_boost" => "EXP rewards: +50%",
        "jump_hold" => "Eight-frame jump peak hold",
        "magic_power" => "Stronger magic",
        _ => id
    };

    /// <summary>
    /// Not stored in config.ini. Read and Apply map it to the feature "x68000" of the
    /// lagoon.soundtrack package in the mod state.
    /// </summary>
    private static readonly OptionDefinition[] SoundtrackOptions =
    [
        new("audio.soundtrack", "Audio", "Soundtrack", OptionKind.Choice, OptionValue.From("snes"),
            "Choose the original SNES music or the bundled X68000 soundtrack. Restart after Apply. Missing or unmapped cues use SNES audio.",
            null, null, [new("snes", "Original SNES"), new("x68000", "X68000")])
    ];

    /// <summary>
    /// Has no config key of its own. Read derives it from whether the Graphics Shader points at a
    /// bundled preset, and Apply turns it on or off by rewriting the EpxKeys.
    /// </summary>
    private static readonly OptionDefinition EnhancedPixels = new("video.enhanced-pixels", "Display", "Enhanced original pixels", OptionKind.Boolean,
        OptionValue.From(false), "Crisper diagonal edges and even pixel widths at fractional zoom, with a sharp HUD. GPU reconstruction uses D3D11 on Windows and OpenGL elsewhere. Turning it off restores previous graphics settings. Restart after Apply.");
    /// <summary>
    /// Graphics keys saved before Enhanced pixels is turned on and restored when it is turned off.
    /// </summary>
    private static readonly string[] EpxKeys = ["Shader", "Renderer", "OutputMethod", "LinearFiltering"];
    /// <summary>
    /// Name of the [Lagoon] entry holding the saved values as Base64-encoded JSON.
    /// </summary>
    private const string EpxBackupKey = "EpxPreviousGraphicsV1";
    /// <summary>
    /// Resolves the preset to an absolute path under the engine's assets/shaders folder, choosing
    /// the mmpx file only when the pixel filter is "mmpx".
    /// </summary>
    private static string EpxPreset(IReadOnlyDictionary<string, JsonElement> values) => Path.Combine(Path.GetDirectoryName(values["engine.path"].GetString()!)!, "assets", "shaders", values.TryGetValue("video.pixel-filter", out var filter) && filter.GetString() == "mmpx" ? "lagoon-mmpx.glslp" : "lagoon-epx.glslp");
    private static bool IsEpx(Document ini, IReadOnlyDictionary<string, JsonElement> values)
    {
        // Backslashes are normalised so Windows-style paths compare equal to forward-slash ones.
        var shader = ini.IniValue("Graphics", "Shader")?.Replace('\\', '/');
        // Counts as on only when Shader names one of the two bundled presets, either relative as
        // "assets/shaders/<name>" or as the absolute path under the engine directory, compared
        // case-insensitively; any other shader counts as off.
        return shader is not null && new[] { "lagoon-epx.glslp", "lagoon-mmpx.glslp" }.Any(name => shader.Equals("assets/shaders/" + name, StringComparison.OrdinalIgnoreCase) || shader.Equals(Path.Combine(Path.GetDirectoryName(values["engine.path"].GetString()!)!, "assets", "shaders", name).Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Hashes the preset and its sibling with the extension swapped, so "lagoon-epx.glslp" pairs
    /// with "lagoon-epx.glsl". An absent file hashes as "missing", so adding, removing or editing
    /// either one changes the revision.
    /// </summary>
    private static byte[] GraphicsRevision(IReadOnlyDictionary<string, JsonElement> values) => Encoding.UTF8.GetBytes(Hash(ReadBytes(EpxPreset(values))) + Hash(ReadBytes(Path.ChangeExtension(EpxPreset(values), ".glsl"))));

    internal static IEnumerable<OptionDefinition> Options
    {
        get
        {
            // Order seen by the launcher: window mode and scale, Enhanced pixels, the remaining
            // config fields, soundtrack, rewards, input, then the QoL toggles. Only start_hp gets
            // its own help text.
            return Fields.Take(2).Select(static x => x.Option)
                .Append(EnhancedPixels)
                .Concat(Fields.Skip(2).Select(static x => x.Option)).Concat(SoundtrackOptions).Concat(RewardOptions).Concat(InputOptions).Concat(Features.Select(static id =>
                    new OptionDefinition("qol." + id, "Quality of life", FeatureLabel(id), OptionKind.Boolean, OptionValue.From(false),
                        id == "start_hp" ? "New-game starting stats and level-two growth. Does not rewrite an existing save." : "Optional native gameplay change. Restart the game after Apply.")));
        }
    }

    /// <summary>
    /// True for every id this class reads and writes itself, matching the options listed in
    /// Options.
    /// </summary>
    internal static bool IsNative(string id) => id == EnhancedPixels.Id || Fields.Any(x => x.Id == id) || SoundtrackOptions.Any(x => x.Id == id)
        || RewardOptions.Any(x => x.Id == id) || InputOptions.Any(x => x.Id == id) || Features.Any(feature => id == "qol." + feature);

    private static string Config(IReadOnlyDictionary<string, JsonElement> values) => values["config.path"].GetString()!;
    /// <summary>
    /// The release root is the parent of the engine's directory: for an engine at R/bin/game.exe it
    /// is R.
    /// </summary>
    internal static string BundledSoundtrackFolder(IReadOnlyDictionary<string, JsonElement> values)
    {
        var release = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(values["engine.path"].GetString()!)!, ".."));
        var nested = Path.Combine(release, "soundtrack", "x68000");
        // The nested folder R/soundtrack/x68000 wins whenever its .msu index exists, or in preview
        // layout.
        if (PreviewLayout || File.Exists(Path.Combine(nested, "lagoon-x68000.msu"))) return nested;
        var portable = Path.GetFullPath(Path.Combine(release, "..", "Soundtracks", "X68000"));
        // The sibling folder beside the release is used only when its .msu exists; otherwise the
        // nested path is returned even though it holds no index, and ValidateSources reports that.
        return File.Exists(Path.Combine(portable, "lagoon-x68000.msu")) ? portable : nested;
    }
    /// <summary>
    /// For an engine in E, the mod state is E/mods/preloaded/state.toml; preview layout uses the
    /// config file's directory instead.
    /// </summary>
    private static string State(IReadOnlyDictionary<string, JsonElement> values) => Path.Combine(Path.GetDirectoryName(values[PreviewLayout ? "config.path" : "engine.path"].GetString()!)!, "mods", "preloaded", "state.toml");
    /// <summary>
    /// Manifests sit under preloaded/packages/&lt;package id&gt;/1.0.0/, so both lookups share the
    /// mod state's location.
    /// </summary>
    private static string Manifest(IReadOnlyDictionary<string, JsonElement> values) => Path.Combine(Path.GetDirectoryName(State(values))!, "packages", "lagoon.quality", "1.0.0", "manifest.toml");
    private static string SoundtrackManifest(IReadOnlyDictionary<string, JsonElement> values) => Path.Combine(Path.GetDirectoryName(State(values))!, "packages", "lagoon.soundtrack", "1.0.0", "manifest.toml");
    /// <summary>
    /// Covers the files that affect Read and validation but are not INI or mod state: both
    /// manifests, keybinds.ini and the shader presets.
    /// </summary>
    private static byte[] ManifestRevision(IReadOnlyDictionary<string, JsonElement> values) => Encoding.UTF8.GetBytes(Hash(ReadBytes(Manifest(values))) + Hash(ReadBytes(SoundtrackManifest(values))) + Hash(ReadBytes(KeybindsPath(values))) + Hash(GraphicsRevision(values)));

    /// <summary>
    /// An absent file becomes the literal "missing" instead of a hash, so absent and empty files
    /// stay distinguishable.
    /// </summary>
    private static string Hash(byte[]? bytes) => bytes is null ? "missing" : Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Joins the incoming revision, both paths and the content hashes with newlines and hashes the
    /// result, so changing either a path or any file changes the revision.
    /// </summary>
    private static string Revision(string launcher, string config, byte[] ini, string state, byte[] mods, byte[] manifest) =>
        Hash(Encoding.UTF8.GetBytes(string.Join("\n", launcher, config, Hash(ini), state, Hash(mods), Hash(manifest))));

    /// <summary>
    /// Writes every value into paths.Values in place and returns a new snapshot over that same
    /// dictionary with a combined revision.
    /// </summary>
    internal static SettingsSnapshot Read(SettingsSnapshot paths)
    {
        var config = Config(paths.Values);
        var statePath = State(paths.Values);
        var ini = Document.Read(config);
        var mods = Document.Read(statePath);
        var manifest = ManifestRevision(paths.Values);
        // The mod state is checked as a whole before any feature is read from it, so malformed
        // lines fail here.
        mods.ValidateModState();
        foreach (var field in Fields)
        {
            var raw = ini.IniValue(field.Section, field.Key);
            // An absent key takes a clone of the default; a present one must parse for its kind,
            // or Read throws.
            paths.Values[field.Id] = raw is null ? field.Option.DefaultValue.Clone() : Parse(field.Option, raw);
        }
        // When a bundled preset is active, the filter shown is the one in the Shader path,
        // overriding [Lagoon] PixelFilter.
        if (IsEpx(ini, paths.Values)) paths.Values["video.pixel-filter"] = OptionValue.From((ini.IniValue("Graphics", "Shader") ?? "").Contains("lagoon-mmpx", StringComparison.OrdinalIgnoreCase) ? "mmpx" : "epx");
        foreach (var feature in Features)
            paths.Values["qol." + feature] = OptionValue.From(mods.Feature(feature) == true);
        ReadRewards(paths, mods);
        // keybinds.ini is read here, separately from config.ini; hotkeys and pad mapping come from
        // config.ini, keyboard bindings from keybinds.ini.
        ReadInput(paths, ini, Document.Read(KeybindsPath(paths.Values)));
        paths.Values["audio.soundtrack"] = OptionValue.From(mods.Feature("x68000", "lagoon.soundtrack") == true ? "x68000" : "snes");
        paths.Values[EnhancedPixels.Id] = OptionValue.From(IsEpx(ini, paths.Values));
        // The revision is based on the bytes read here, the same ones Apply later compares against
        // disk before committing.
        return new SettingsSnapshot(paths.Values, Revision(paths.Revision, config, ini.Original!, statePath, mods.Original!, manifest));
    }

    /// <summary>
    /// Turns raw INI text into a typed value. Booleans accept "true" or "false" in any case, or "1"
    /// or "0". Integers must parse with int.TryParse. Choices accept any text, because membership
    /// and ranges are checked later by OptionValidation.
    /// </summary>
    private static JsonElement Parse(OptionDefinition option, string value)
    {
        if (option.Kind == OptionKind.Boolean)
        {
            if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1") return OptionValue.From(true);
            if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0") return OptionValue.From(false);
        }
        else if (option.Kind == OptionKind.Integer && int.TryParse(value, out var integer)) return OptionValue.From(integer);
        else if (option.Kind == OptionKind.Choice) return OptionValue.From(value);
        // Reached for an unparseable boolean such as "yes", a non-numeric integer, or any other
        // kind; Fields holds only boolean, integer and choice options.
        throw new InvalidDataException("Invalid native setting for " + option.Label + ". Repair or select another settings file.");
    }

    /// <summary>
    /// Checks the existing files and the requested values without writing anything; Apply runs it
    /// first.
    /// </summary>
    internal static void ValidateSources(IReadOnlyDictionary<string, JsonElement> values)
    {
        var config = Config(values);
        // The config must already exist at an absolute path, while the mod state and keybinds may
        // be absent and then read as empty.
        if (!Path.IsPathFullyQualified(config) || !File.Exists(config))
            throw new InvalidDataException("Select an existing native config.ini.");
        var ini = Document.Read(config);
        var mods = Document.Read(State(values));
        mods.ValidateModState();
        foreach (var field in Fields)
        {
            var raw = ini.IniValue(field.Section, field.Key);
            if (raw is not null)
            {
                // Unlike Read, this also range-checks each present value, for example Volume 150
                // against the 0–100 limit.
                var error = OptionValidation.ValidateValue(field.Option, Parse(field.Option, raw));
                if (error is not null) throw new InvalidDataException(error);
            }
        }
        // These calls run only for their checks; a duplicate block or a bad or repeated enabled
        // line throws.
        foreach (var feature in Features) mods.Feature(feature);
        ValidateInput(values);
        ReadReward(mods, "exp");
        ReadReward(mods, "gold");
        // Also checks the soundtrack resource block and its path, which Apply may later rewrite.
        mods.Feature("x68000", "lagoon.soundtrack"); mods.SoundtrackFolder();
        // Enhanced pixels needs both the .glslp preset and its .glsl sibling for the selected
        // filter.
        if (values.TryGetValue(EnhancedPixels.Id, out var epx) && epx.GetBoolean() && (!File.Exists(EpxPreset(values)) || !File.Exists(Path.ChangeExtension(EpxPreset(values), ".glsl"))))
            throw new InvalidDataException("The selected native build is missing its EPX shader files. Install the matching assets/shaders folder.");
        if (values.TryGetValue("audio.soundtrack", out var soundtrack) && soundtrack.GetString() == "x68000")
        {
            var pack = Document.Read(SoundtrackManifest(values));
            // The soundtrack manifest must exist and declare the feature, or enabling it in the
            // mod state would name something the package lacks.
            if (pack.Original is null || !pack.DeclaredFeatures().Contains("x68000")) throw new InvalidDataException("This executable's matching soundtrack package is missing.");
            var folder = BundledSoundtrackFolder(values);
            if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder) || !File.Exists(Path.Combine(folder, "lagoon-x68000.msu")))
                throw new InvalidDataException("The bundled X68000 soundtrack is missing. Extract the complete release package.");
            // At least one of tracks 1, 2 or 4 must pass ValidPcm; the other track numbers are not
            // checked.
            if (!new[] { 1, 2, 4 }.Any(id => ValidPcm(Path.Combine(folder, $"lagoon-x68000-{id}.pcm"))))
                throw new InvalidDataException("The bundled X68000 soundtrack has no valid supported tracks. Extract the complete release package.");
        }
        // Combines enabled QoL toggles with the reward features implied by the multipliers; for
        // example gold 3 needs gold_3x.
        var qol = Features.Where(id => values.TryGetValue("qol." + id, out var value) && value.GetBoolean()).Concat(SelectedRewardFeatures(values)).ToArray();
        if (qol.Length > 0)
        {
            var qolPackage = Document.Read(Manifest(values));
            if (qolPackage.Original is null) throw new InvalidDataException("This executable's native QoL package is missing. Build/install its matching package before enabling QoL.");
            var declared = qolPackage.DeclaredFeatures();
            // Every needed id must be declared by the installed quality manifest.
            if (qol.Any(id => !declared.Contains(id))) throw new InvalidDataException("This native QoL package is older than the selected features. Install the matching package and executable.");
        }
    }

    /// <summary>
    /// Both callbacks belong to the caller: validateRevision runs after all edits are staged and
    /// before any file is written, and commitPaths runs after the documents are committed, inside
    /// the rollback scope.
    /// </summary>
    internal static void Apply(SettingsSnapshot current, IReadOnlyDictionary<string, JsonElement> values, Action validateRevision, Action commitPaths)
    {
        ValidateSources(values);
        // Files are read again here, so the edits apply to current disk content rather than the
        // snapshot's copy.
        var ini = Document.Read(Config(values));
        var mods = Document.Read(State(values));
        var keys = Document.Read(KeybindsPath(values));
        // The preset keys are touched only when the checkbox itself changes.
        if (values[EnhancedPixels.Id].GetBoolean() != current.Values[EnhancedPixels.Id].GetBoolean())
        {
            if (values[EnhancedPixels.Id].GetBoolean())
            {
                // Only Enhanced pixels owns these presentation keys. Restoring the
                // exact pre-preset values prevents the checkbox from also changing
                // the unchanged Display mode/Vsync/filtering settings.
                var previous = EpxKeys.ToDictionary(key => key, key => ini.IniValue("Graphics", key));
                // Absent keys are saved as JSON null, so turning off can remove them instead of
                // writing empty values.
                ini.SetIni("Lagoon", EpxBackupKey, Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(previous))));
                ini.SetIni("Graphics", "Shader", EpxPreset(values).Replace('\\', '/'));
                ini.SetIni("Graphics", "Renderer", OperatingSystem.IsWindows() ? "direct3d11" : "opengl");
                ini.SetIni("Graphics", "OutputMethod", OperatingSystem.IsWindows() ? "SDL" : "OpenGL");
                // Linear filtering is forced off for the preset.
                ini.SetIni("Graphics", "LinearFiltering", "0");
            }
            else if (ini.IniValue("Lagoon", EpxBackupKey) is { } backup)
            {
                Dictionary<string, string?>? previous;
                try
                {
                    previous = JsonSerializer.Deserialize<Dictionary<string, string?>>(Convert.FromBase64String(backup));
                    // The backup must hold exactly the four EpxKeys and no line breaks, because
                    // each value is written back as one line. Anything else is rejected before the
                    // config is changed.
                    if (previous is null || previous.Count != EpxKeys.Length || EpxKeys.Any(key => !previous.ContainsKey(key)) || previous.Values.Any(value => value?.Contains('\n') == true || value?.Contains('\r') == true)) throw new FormatException();
                }
                catch (Exception exception) when (exception is FormatException || exception is JsonException)
                { throw new InvalidDataException("Invalid saved EPX graphics preferences; config was not changed.", exception); }
                // A key that was absent before turning on is removed rather than left at the
                // preset's value.
                foreach (var key in EpxKeys)
                    if (previous[key] is { } value) ini.SetIni("Graphics", key, value);
                    else ini.RemoveIni("Graphics", key);
                // Removing the backup makes the next turn-on save fresh values.
                ini.RemoveIni("Lagoon", EpxBackupKey);
            }
            else ini.SetIni("Graphics", "Shader", ""); // no backup: never invent unrelated graphics defaults
        }
        // A filter change while Enhanced pixels stays on must also repoint Shader; if the checkbox
        // was turned on in this same Apply, the path written above already used the new filter.
        if (values[EnhancedPixels.Id].GetBoolean() && values["video.pixel-filter"].GetRawText() != current.Values["video.pixel-filter"].GetRawText())
            ini.SetIni("Graphics", "Shader", EpxPreset(values).Replace('\\', '/'));
        // Each changed field is written in the engine's form: booleans as "1" or "0", integers in
        // invariant culture, choices as their raw string.
        foreach (var field in Fields) if (values[field.Id].GetRawText() != current.Values[field.Id].GetRawText())
            ini.SetIni(field.Section, field.Key, field.Option.Kind == OptionKind.Boolean ? (values[field.Id].GetBoolean() ? "1" : "0")
                : field.Option.Kind == OptionKind.Integer ? values[field.Id].GetInt32().ToString(CultureInfo.InvariantCulture)
                : values[field.Id].GetString()!);
        // While Enhanced pixels is on, LinearFiltering ends as "0" after Apply; a restore above or
        // the user's own value stays otherwise. The check keeps an otherwise unchanged config from
        // being marked as edited.
        if (values[EnhancedPixels.Id].GetBoolean() && ini.IniValue("Graphics", "LinearFiltering") != "0") ini.SetIni("Graphics", "LinearFiltering", "0");
        // Only toggles whose raw value differs are written, so untouched features keep their block
        // text.
        foreach (var id in Features) if (values["qol." + id].GetRawText() != current.Values["qol." + id].GetRawText())
            mods.SetFeature(id, values["qol." + id].GetBoolean());
        ApplyRewards(current, values, mods);
        ApplyInput(current, values, ini, keys);
        if (values["audio.soundtrack"].GetRawText() != current.Values["audio.soundtrack"].GetRawText())
            mods.SetFeature("x68000", values["audio.soundtrack"].GetString() == "x68000", "lagoon.soundtrack");
        // Whenever the soundtrack is selected, the resource path is repointed at the bundled
        // folder, even if the choice itself did not change. SoundtrackFolder returns null when no
        // block exists, which causes the block to be created.
        if (values["audio.soundtrack"].GetString() == "x68000" && mods.SoundtrackFolder() != BundledSoundtrackFolder(values))
            mods.SetSoundtrackFolder(BundledSoundtrackFolder(values));
        // Unedited documents are left out, so their files are neither checked for conflicts nor
        // rewritten.
        var dirty = new[] { ini, mods, keys }.Where(x => x.Changed).ToArray();
        validateRevision();
        // Each edited file must still match the bytes read at the start of Apply; a concurrent
        // edit raises SettingsConflictException before anything is written.
        foreach (var document in dirty) document.AssertUnchanged();
        var committed = new List<Document>();
        // Commits the config, mod state and keybinds in that order. If any commit or commitPaths
        // throws, the files already written are restored newest first, then the exception
        // propagates.
        try { foreach (var document in dirty) { document.Commit(); committed.Add(document); } commitPaths(); }
        catch
        { foreach (var document in committed.AsEnumerable().Reverse()) document.Rollback(); throw; }
    }

    /// <summary>
    /// Accepts a track only if it exists, has an eight-byte header followed by a body whose length
    /// is a multiple of four, starts with "MSU1", and has a little-endian 32-bit header value below
    /// the number of four-byte units in the body. Example: 8 + 400 bytes gives 100 units, so 99
    /// passes and 100 fails.
    /// </summary>
    private static bool ValidPcm(string path)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        if (stream.Length <= 8 || (stream.Length - 8) % 4 != 0) return false;
        Span<byte> header = stackalloc byte[8]; stream.ReadExactly(header);
        return header[..4].SequenceEqual("MSU1"u8) && BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) < (stream.Length - 8) / 4;
    }

    /// <summary>
    /// Returns null for an absent file or directory so callers can treat it as empty; other I/O
    /// errors propagate.
    /// </summary>
    private static byte[]? ReadBytes(string path)
    {
        FileStream stream;
        // Sharing read, write and delete means this read does not lock out other processes using
        // the file.
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        using (stream)
        {
            // Files over 1 MiB are refused before being loaded into memory.
            if (stream.Length > 1024 * 1024) throw new InvalidDataException("Native settings exceed the 1 MiB limit.");
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            return bytes;
        }
    }

    /// <summary>
    /// Holds one file as a list of lines plus the exact bytes read. Edits change only the lines,
    /// and Commit re-encodes them with the file's original encoding, BOM and newline style.
    /// </summary>
    private sealed class Document
    {
        private readonly string path;
        /// <summary>
        /// Null when the file did not exist; the baseline for AssertUnchanged and the content
        /// Rollback restores.
        /// </summary>
        internal readonly byte[]? Original;
        private readonly Encoding encoding;
        private readonly byte[] preamble;
        private readonly string newline;
        private readonly List<string> lines;
        /// <summary>
        /// Set by every edit that touches the lines; Apply commits only documents where it is true.
        /// </summary>
        internal bool Changed { get; private set; }

        private Document(string path, byte[]? bytes)
        {
            this.path = path; Original = bytes; encoding = new UTF8Encoding(false, true); preamble = Array.Empty<byte>();
            // A UTF-8 BOM keeps UTF-8 and is re-emitted on write. A UTF-16 BOM selects little- or
            // big-endian UTF-16. With no BOM the text is decoded as UTF-8. Each decoder is set to
            // throw on invalid bytes.
            if (bytes?.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) == true) preamble = new byte[] { 0xEF, 0xBB, 0xBF };
            else if (bytes?.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }) == true) { encoding = new UnicodeEncoding(false, true, true); preamble = new byte[] { 0xFF, 0xFE }; }
            else if (bytes?.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }) == true) { encoding = new UnicodeEncoding(true, true, true); preamble = new byte[] { 0xFE, 0xFF }; }
            var text = bytes is null ? "" : encoding.GetString(bytes, preamble.Length, bytes.Length - preamble.Length);
            if (text.Contains('\0')) throw new InvalidDataException("Native settings contain NUL bytes.");
            // After CRLF pairs are removed, any remaining CR is a lone CR. Example: "a\r\nb\nc"
            // contains CRLF and, after removal, still a bare LF, so it is rejected as mixed.
            var normalized = text.Replace("\r\n", "");
            if (normalized.Contains('\r') || (text.Contains("\r\n") && normalized.Contains('\n')))
                throw new InvalidDataException("Native settings contain mixed or unsupported line endings. Normalize the file before Apply.");
            // Splitting on the detected newline keeps a final empty element for a trailing
            // newline, so joining restores it. An absent file becomes one empty line.
            newline = text.Contains("\r\n") ? "\r\n" : "\n"; lines = text.Split(newline).ToList();
        }

        internal static Document Read(string path) => new(path, ReadBytes(path));

        /// <summary>
        /// Comment lines and lines without '=' after at least one character are not assignments.
        /// Example: "Volume = 80 ; loud" gives key "Volume" and value "80".
        /// </summary>
        private static bool Assignment(string line, out string key, out string value)
        {
            var t = line.Trim(); var index = t.IndexOf('=');
            if (t.StartsWith('#') || t.StartsWith(';') || index < 1) { key = value = ""; return false; }
            key = t[..index].Trim(); value = StripComment(t[(index + 1)..]).Trim(); return true;
        }

        /// <summary>
        /// Cuts at the first '#' or ';' outside double quotes; a backslash escapes a following
        /// quote, but a doubled backslash does not. Example: "a#b" # c keeps "a#b" and drops the
        /// rest.
        /// </summary>
        private static string StripComment(string value)
        {
            var quoted = false; var escaped = false;
            for (var i = 0; i < value.Length; i++)
            {
                if (!quoted && (value[i] == '#' || value[i] == ';')) return value[..i];
                if (value[i] == '"' && !escaped) quoted = !quoted;
                escaped = value[i] == '\\' && !escaped;
            }
            return value;
        }

        /// <summary>
        /// Every non-blank line must be a [table] or [[array]] header with matching brackets, or an
        /// assignment with a non-empty value; anything else rejects the file.
        /// </summary>
        internal void ValidateModState()
        {
            foreach (var raw in lines)
            {
                var line = StripComment(raw).Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith('['))
                {
                    if (!line.EndsWith(']') || (line.StartsWith("[[") && !line.EndsWith("]]"))) throw new InvalidDataException("Malformed mod state section. Existing file was not changed.");
                    continue;
                }
                if (!Assignment(line, out _, out var value) || value.Length == 0) throw new InvalidDataException("Malformed mod state assignment. Existing file was not changed.");
            }
        }

        /// <summary>
        /// The section is tracked from bracketed lines, and section and key are compared
        /// case-insensitively. A repeated key throws, so callers always get zero or one index.
        /// </summary>
        private List<int> IniMatches(string section, string key)
        {
            var current = ""; var matches = new List<int>();
            for (var i = 0; i < lines.Count; i++)
            {
                var text = lines[i].Trim();
                if (text.StartsWith('[') && text.EndsWith(']')) current = text[1..^1].Trim();
                else if (current.Equals(section, StringComparison.OrdinalIgnoreCase) && Assignment(text, out var found, out _) && found.Equals(key, StringComparison.OrdinalIgnoreCase)) matches.Add(i);
            }
            if (matches.Count > 1) throw new InvalidDataException($"Duplicate native setting [{section}] {key}; resolve it before Apply.");
            return matches;
        }

        internal string? IniValue(string section, string key)
        {
            // Returns null when the key is absent and "" when it is present but empty; the value
            // has its inline comment stripped.
            var matches = IniMatches(section, key); if (matches.Count == 0) return null; Assignment(lines[matches[0]], out _, out var value); return value;
        }

        internal void SetIni(string section, string key, string value)
        {
            var matches = IniMatches(section, key);
            // Replacing rewrites the line as "key = value", dropping its original spacing and any
            // inline comment.
            if (matches.Count == 1) lines[matches[0]] = key + " = " + value;
            else
            {
                // A new key goes directly after its section header; if the section does not exist,
                // the header and key are appended at the end.
                var index = lines.FindIndex(line => line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (index < 0) { lines.Add("[" + section + "]"); lines.Add(key + " = " + value); }
                else lines.Insert(index + 1, key + " = " + value);
            }
            Changed = true;
        }

        internal void RemoveIni(string section, string key)
        {
            // Removes from the highest index down so earlier indices stay valid; Changed is set
            // only when a line was removed.
            foreach (var index in IniMatches(section, key).OrderDescending()) { lines.RemoveAt(index); Changed = true; }
        }

        /// <summary>
        /// Finds the [[feature]] block whose package_id and id, with quotes stripped, match. A
        /// block runs until the next line starting with '['. Two matching blocks throw, and i jumps
        /// to the block's end to reach the next header.
        /// </summary>
        private (int key, int end)? FeatureBlock(string id, string packageId = "lagoon.quality")
        {
            (int key, int end)? result = null;
            for (var i = 0; i < lines.Count; i++) if (lines[i].Trim() == "[[feature]]")
            {
                var end = i + 1; while (end < lines.Count && !lines[end].TrimStart().StartsWith('[')) end++;
                string? package = null; string? feature = null;
                for (var line = i + 1; line < end; line++) if (Assignment(lines[line], out var key, out var raw))
                    { if (key == "package_id") package = raw.Trim('"'); if (key == "id") feature = raw.Trim('"'); }
                if (package == packageId && feature == id)
                {
                    if (result is not null) throw new InvalidDataException("Duplicate QoL feature " + id); result = (i, end);
                }
                i = end - 1;
            }
            return result;
        }

        /// <summary>
        /// Null means there is no block. A block must have exactly one enabled line that
        /// bool.TryParse accepts, or this throws.
        /// </summary>
        internal bool? Feature(string id, string packageId = "lagoon.quality")
        {
            if (FeatureBlock(id, packageId) is not { } block) return null;
            bool? result = null;
            for (var i = block.key + 1; i < block.end; i++) if (Assignment(lines[i], out var key, out var raw) && key == "enabled")
            { if (result is not null || !bool.TryParse(raw, out var parsed)) throw new InvalidDataException("Invalid QoL enabled setting for " + id); result = parsed; }
            return result ?? throw new InvalidDataException("Missing QoL enabled setting for " + id);
        }
        /// <summary>
        /// Collects the ids of every [[feature]] table regardless of package_id; callers use it on
        /// package manifests.
        /// </summary>
        internal HashSet<string> DeclaredFeatures()
        {
            var result = new HashSet<string>(StringComparer.Ordinal); var table = "";
            foreach (var raw in lines)
            {
                var line = StripComment(raw).Trim();
                if (line.StartsWith('[')) { table = line; continue; }
                if (table == "[[feature]]" && Assignment(line, out var key, out var value) && key == "id") result.Add(value.Trim('"'));
            }
            return result;
        }

        internal void SetFeature(string id, bool enabled, string packageId = "lagoon.quality")
        {
            // The owning package entry is added first if absent, so a new feature never refers to
            // an undeclared package.
            EnsurePackage(packageId);
            if (FeatureBlock(id, packageId) is { } block)
            {
                // Re-validates the existing block so a broken enabled line throws instead of being
                // silently overwritten.
                Feature(id, packageId);
                for (var i = block.key + 1; i < block.end; i++) if (Assignment(lines[i], out var key, out _) && key == "enabled") { lines[i] = "enabled = " + enabled.ToString().ToLowerInvariant(); break; }
            }
            else lines.AddRange(new[] { "", "[[feature]]", "package_id = " + JsonSerializer.Serialize(packageId), "id = \"" + id + "\"", "enabled = " + enabled.ToString().ToLowerInvariant(), "" });
            Changed = true;
        }

        /// <summary>
        /// Finds the single [[resource]] block for the soundtrack pack, matched on package_id,
        /// feature_id and id. The same key twice inside one block, or two matching blocks, throws.
        /// </summary>
        private (int key, int end)? SoundtrackResource()
        {
            (int key, int end)? result = null;
            for (var i = 0; i < lines.Count; i++) if (lines[i].Trim() == "[[resource]]")
            {
                var end = i + 1; while (end < lines.Count && !lines[end].TrimStart().StartsWith('[')) end++;
                var values = new Dictionary<string, string>();
                for (var n = i + 1; n < end; n++) if (Assignment(lines[n], out var key, out var raw) && key is "package_id" or "feature_id" or "id" && !values.TryAdd(key, raw.Trim('"'))) throw new InvalidDataException("Duplicate soundtrack resource key.");
                if (values.GetValueOrDefault("package_id") == "lagoon.soundtrack" && values.GetValueOrDefault("feature_id") == "x68000" && values.GetValueOrDefault("id") == "pack")
                {
                    if (result is not null) throw new InvalidDataException("Duplicate soundtrack resource."); result = (i, end);
                }
                i = end - 1;
            }
            return result;
        }

        internal string SoundtrackFolder()
        {
            // Null means no resource block exists, which Apply treats as needing one.
            if (SoundtrackResource() is not { } block) return null!;
            string? folder = null;
            for (var i = block.key + 1; i < block.end; i++) if (Assignment(lines[i], out var key, out var raw) && key == "path")
            { if (folder is not null) throw new InvalidDataException("Duplicate soundtrack path."); folder = raw.StartsWith('\'') && raw.EndsWith('\'') ? raw[1..^1] : JsonSerializer.Deserialize<string>(raw) ?? throw new InvalidDataException("Invalid soundtrack path."); }
            return folder ?? throw new InvalidDataException("Missing soundtrack resource path.");
        }
        internal void SetSoundtrackFolder(string path)
        {
            EnsurePackage("lagoon.soundtrack");
            if (SoundtrackResource() is { } block)
            {
                // Validates the existing block's path before overwriting it, so a duplicate or
                // unreadable path throws instead.
                SoundtrackFolder();
                for (var i = block.key + 1; i < block.end; i++) if (Assignment(lines[i], out var key, out _) && key == "path")
                    { lines[i] = "path = " + JsonSerializer.Serialize(path); break; }
            }
            else lines.AddRange(new[] { "", "[[resource]]", "package_id = \"lagoon.soundtrack\"", "feature_id = \"x68000\"", "id = \"pack\"", "path = " + JsonSerializer.Serialize(path), "" });
            Changed = true;
        }

        /// <summary>
        /// Adds a [[package]] entry for the id unless one already exists, with version 1.0.0.
        /// </summary>
        private void EnsurePackage(string packageId = "lagoon.quality")
        {
            var table = ""; var found = false;
            foreach (var raw in lines)
            {
                var text = StripComment(raw).Trim();
                if (text.StartsWith('[')) table = text;
                else if (table == "[[package]]" && Assignment(text, out var key, out var value) && key == "id" && value.Trim('"') == packageId) found = true;
            }
            if (found) return;
            // Only a file that did not exist gets a format_version line, and only if none is there
            // yet.
            if (Original is null && !lines.Any(line => line.Trim() == "format_version = 1"))
                lines.Add("format_version = 1");
            lines.AddRange(new[] { "", "[[package]]", "id = " + JsonSerializer.Serialize(packageId), "version = \"1.0.0\"", "" });
        }

        internal void AssertUnchanged()
        { if (!Hash(ReadBytes(path)).Equals(Hash(Original), StringComparison.Ordinal)) throw new SettingsConflictException(); }

        /// <summary>
        /// Writes to a uniquely named temp file in the same directory, flushes it to disk, then
        /// moves it over the target. The finally block deletes the temp file only if the move did
        /// not consume it.
        /// </summary>
        private static void AtomicWrite(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes); stream.Flush(true); }
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal void Commit()
        { AssertUnchanged(); AtomicWrite(path, preamble.Concat(encoding.GetBytes(string.Join(newline, lines))).ToArray()); }

        /// <summary>
        /// A file that did not exist before is deleted; otherwise its original bytes are written
        /// back atomically.
        /// </summary>
        internal void Rollback() { if (Original is null) File.Delete(path); else AtomicWrite(path, Original); }
    }
}
