/*
 * Tests two core rules directly, with no game adapter. First, the settings store refuses a write
 * under a stale revision. Second, validation reports every problem in one list, in a fixed order.
 */
using System.Text.Json;
using Companion.Launcher.Core;

namespace Companion.Tests;

public sealed class CoreRulesTests
{
    [Fact]
    public void TheStoreRefusesToWriteOverSettingsItDidNotRead()
    {
        string path = Path.Combine(Path.GetTempPath(), "companion-store-" + Guid.NewGuid().ToString("N"), "profile", "settings.json");
        var store = new JsonSettingsStore(path);
        // The folder does not exist yet, so the read finds no file and returns the missing-file
        // revision.
        SettingsSnapshot empty = store.Read();
        Assert.Empty(empty.Values);
        store.Write(new Dictionary<string, JsonElement> { ["count"] = OptionValue.From(1) }, empty.Revision);
        // After the first write, the file's hash no longer equals the missing-file revision.
        // Reusing that revision is a conflict, and the stored count stays 1.
        Assert.Throws<SettingsConflictException>(() => store.Write(new Dictionary<string, JsonElement>(), empty.Revision));
        Assert.Equal(1, store.Read().Values["count"].GetInt32());
        // Only settings.json remains in the folder, so no temporary file was left behind.
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void ValidationNamesEveryMissingRefusedAndUndeclaredSetting()
    {
        var game = new GameDefinition("game", "Game", "", [
            new("flag", "Page", "Flag", OptionKind.Boolean, OptionValue.From(false)),
            new("count", "Page", "Count", OptionKind.Integer, OptionValue.From(1), Minimum: 1, Maximum: 3),
            new("mode", "Page", "Mode", OptionKind.Choice, OptionValue.From("a"), Choices: [new("a", "A")]),
            new("file", "Page", "File", OptionKind.Path, OptionValue.From(""))], HasSetup: false);
        var values = new Dictionary<string, JsonElement>
        {
            ["flag"] = OptionValue.From("true"), ["count"] = OptionValue.From(4), ["mode"] = OptionValue.From("b"), ["extra"] = OptionValue.From(1)
        };
        // Declared options come first in their declared order, then undeclared keys. The string
        // "true" fails Boolean, 4 exceeds the maximum 3, "b" is not a listed choice, file is
        // absent, and extra is undeclared.
        Assert.Equal(new[] { "Flag must be true or false.", "Count must be between 1 and 3.", "Mode must be one of its listed choices.", "File is missing.", "Unknown setting extra." },
            OptionValidation.Validate(game, values));
    }
}
