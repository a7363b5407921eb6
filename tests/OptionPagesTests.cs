/*
 * Drives the launcher through the native game's adapter. It checks that Apply rewrites the game's
 * own files (config.ini, keybinds.ini, mod state) and keeps the content it does not change. It
 * checks that a refused Apply changes no file and keeps the draft. It checks that turning enhanced
 * pixels on and then off restores the earlier graphics keys. It checks that native files which
 * could be read two ways are refused on reload. Each test starts from a new NativeGame folder and
 * a controller whose engine and config paths are already applied.
 */
using Companion.Launcher.Core;

namespace Companion.Tests;

public sealed class OptionPagesTests
{
    [Fact]
    public void ApplyWritesTheGamesOwnFilesAndRevertDropsTheDraft()
    {
        var game = new NativeGame();
        LauncherController controller = game.Controller();
        Assert.Equal(game.Engine, controller.Snapshot.Values["engine.path"].GetString());
        Assert.Equal(2, controller.Snapshot.Values["video.scale"].GetInt32());
        // The revision before any edit, used to show that SetOption leaves it alone and Apply
        // replaces it.
        string saved = controller.Snapshot.Revision;
        controller.SetOption("video.scale", OptionValue.From(4));
        controller.SetOption("qol.walk_speed", OptionValue.From(true));
        controller.SetOption("keyboard.a", OptionValue.From("Q"));
        controller.SetOption("audio.soundtrack", OptionValue.From("x68000"));
        Assert.Throws<ArgumentException>(() => controller.SetOption("no.such", OptionValue.From(true)));
        Assert.True(controller.HasChanges);
        Assert.Equal(saved, controller.Snapshot.Revision);
        controller.Apply();

        Assert.False(controller.HasChanges);
        Assert.NotEqual(saved, controller.Snapshot.Revision);
        // Only the WindowScale value changes. The byte-order mark, the CRLF endings, the comment
        // line and the empty section all survive.
        Assert.Equal("\uFEFF[Graphics]\r\nWindowScale = 4\r\nLinearFiltering = 0\r\n; keep me\r\n[Lagoon]\r\n", game.Read("game/config.ini"));
        Assert.Equal("[player1]\na = Q\nb = Z\n", game.Read("game/keybinds.ini"));
        string state = game.Read("game/mods/preloaded/state.toml");
        Assert.Contains("package_id = \"lagoon.quality\"\nid = \"walk_speed\"\nenabled = true", state);
        Assert.Contains("id = \"x68000\"\nenabled = true", state);
        Assert.True(controller.Snapshot.Values["qol.walk_speed"].GetBoolean());
        Assert.Equal("x68000", controller.Snapshot.Values["audio.soundtrack"].GetString());

        controller.SetOption("video.scale", OptionValue.From(5));
        Assert.True(controller.HasChanges);
        // Putting back the saved value clears HasChanges, because the comparison is by raw JSON
        // text.
        controller.SetOption("video.scale", OptionValue.From(4));
        Assert.False(controller.HasChanges);
        controller.SetOption("video.scale", OptionValue.From(5));
        // Reload discards the draft value 5 and returns the saved 4.
        controller.Reload();
        Assert.False(controller.HasChanges);
        Assert.Equal(4, controller.Snapshot.Values["video.scale"].GetInt32());
    }

    [Fact]
    public void ARefusedApplyKeepsTheDraftAndChangesNoFile()
    {
        var game = new NativeGame();
        LauncherController controller = game.Controller();
        controller.SetOption("video.scale", OptionValue.From(3));
        // The file changes on disk behind the controller, so the revision it holds is now stale.
        game.Write("game/config.ini", "[Graphics]\nWindowScale = 5\n");
        // File hashes are taken here, and every refusal below must leave all of them identical.
        string[] files = game.Files();
        // HasChanges stays true because Apply threw before its Reload.
        Assert.Throws<SettingsConflictException>(controller.Apply);
        Assert.True(controller.HasChanges);
        Assert.Equal(files, game.Files());

        // Reloading picks up the current revision, so the next refusal comes from validation and
        // not from a conflict.
        controller.Reload();
        controller.SetOption("video.scale", OptionValue.From(9));
        // 9 lies outside the option's range of 1 to 6, and the message names the option by its
        // label.
        Assert.Equal("Window scale must be between 1 and 6.", Assert.Throws<SettingsValidationException>(controller.Apply).Message);
        Assert.Equal(files, game.Files());

        controller.Reload();
        controller.SetOption("keyboard.a", OptionValue.From("Q;R"));
        // This refusal is an InvalidDataException, not a SettingsValidationException, and it still
        // leaves every file unchanged.
        Assert.Equal("Invalid binding for A. Use a single line of native key names.", Assert.Throws<InvalidDataException>(controller.Apply).Message);
        Assert.Equal(files, game.Files());
    }

    [Fact]
    public void EnhancedPixelsOnAndThenOffRestoresTheSavedGraphicsKeys()
    {
        const string config = "[Graphics]\nRenderer = software\nOutputMethod = SDL\nLinearFiltering = 1\n[Lagoon]\n";
        var game = new NativeGame(config);
        game.Write("game/assets/shaders/lagoon-epx.glslp", "preset");
        game.Write("game/assets/shaders/lagoon-epx.glsl", "shader");
        LauncherController controller = game.Controller();
        controller.SetOption("video.enhanced-pixels", OptionValue.From(true));
        controller.Apply();
        Assert.Contains("Shader = " + Path.Combine(game.Root, "game/assets/shaders/lagoon-epx.glslp"), game.Read("game/config.ini"));
        Assert.True(controller.Snapshot.Values["video.enhanced-pixels"].GetBoolean());
        Assert.Contains("LinearFiltering = 0", game.Read("game/config.ini"));

        controller.SetOption("video.enhanced-pixels", OptionValue.From(false));
        controller.Apply();
        // Turning the option off returns config.ini byte for byte to its starting text, including
        // the LinearFiltering = 1 that turning it on had set to 0.
        Assert.Equal(config, game.Read("game/config.ini"));
        // An unrelated Apply leaves the restored filtering as it is.
        controller.SetOption("video.vsync", OptionValue.From(false));
        controller.Apply();
        // A later Apply that touches only vsync keeps the restored filtering value.
        Assert.Contains("LinearFiltering = 1", game.Read("game/config.ini"));
    }

    [Theory]
    [InlineData("game/mods/preloaded/state.toml", "[[feature]]\npackage_id = \"lagoon.quality\"\nid = \"exp_2x\"\nenabled = true\n[[feature]]\npackage_id = \"lagoon.quality\"\nid = \"exp_3x\"\nenabled = true\n", "Conflicting EXP reward multipliers")]
    [InlineData("game/config.ini", "[Graphics]\nWindowScale = 2\nwindowscale = 3\n", "Duplicate native setting [Graphics] WindowScale")]
    [InlineData("game/config.ini", "[Graphics]\r\nWindowScale = 2\nVSync = 1\r\n", "mixed or unsupported line endings")]
    public void NativeFilesThatCouldReadTwoWaysAreRefused(string file, string text, string message)
    {
        var game = new NativeGame();
        LauncherController controller = game.Controller();
        game.Write(file, text);
        // Each case is refused at Reload, when the files are read. The three cases are two EXP
        // multipliers enabled at once, one key written twice in different case, and a file mixing
        // CRLF and LF endings.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(controller.Reload).Message);
    }
}
