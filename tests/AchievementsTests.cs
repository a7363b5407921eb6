/*
 * Checks that achievements read through the launcher follow the catalog's order and carry the
 * player's progress. It also checks that a missing catalog yields no entries and that progress
 * recorded for another edition is refused. Each test builds a fresh NativeGame folder with a
 * three-entry catalog and gets a controller already pointed at it.
 */
using Companion.Launcher.Core;

namespace Companion.Tests;

public sealed class AchievementsTests
{
    /// <summary>
    /// Relative path the tests write progress JSON to; the first test expects the adapter to read
    /// it from here.
    /// </summary>
    private const string Progress = "game/saves/Achievements/lagoon/native-qol/unseeded/progress.json";

    private static NativeGame Game()
    {
        var game = new NativeGame();
        game.Write("game/assets/achievements/catalog.json", """
            { "title": "Lagoon achievements", "achievements": [
              { "id": "secret.stranger", "title": "Hidden", "description": "Hidden text" },
              { "id": "first.step", "title": "First step", "description": "Leave town" },
              { "id": "collector", "title": "Collector", "description": "Find five", "target": 5 } ] }
            """);
        return game;
    }

    [Fact]
    public void TheCatalogShowsThePlayersProgressInCatalogOrder()
    {
        NativeGame game = Game();
        LauncherController controller = game.Controller();
        // Before any progress file exists, every entry is locked.
        Assert.All(controller.ReadAchievements().Entries, entry => Assert.Equal(0, entry.UnlockedAt));
        game.Write(Progress, """
            { "game_id": "lagoon", "edition_id": "native-qol", "seed_id": null, "achievements": {
              "first.step": { "progress": 1, "unlocked_at": 1760000000 }, "collector": { "progress": 2, "unlocked_at": 0 } } }
            """);

        AchievementSnapshot snapshot = controller.ReadAchievements();
        Assert.Equal("Lagoon achievements", snapshot.Title);
        Assert.Equal(new[] { "secret.stranger", "first.step", "collector" }, snapshot.Entries.Select(entry => entry.Id));
        Assert.Equal(("A familiar stranger", "Find a traveler who has taken a wrong turn."), (snapshot.Entries[0].Title, snapshot.Entries[0].Description));
        // Only first.step has a nonzero unlocked_at. Collector's 0 keeps it locked even with
        // progress 2 of 5.
        Assert.Equal(1760000000, Assert.Single(snapshot.Entries, entry => entry.UnlockedAt != 0).UnlockedAt);
        Assert.Equal((2, 5), (snapshot.Entries[2].Progress, snapshot.Entries[2].Target));

        // With the catalog gone, the entry list is empty even though the progress file remains.
        File.Delete(Path.Combine(game.Root, "game/assets/achievements/catalog.json"));
        Assert.Empty(controller.ReadAchievements().Entries);
    }

    [Fact]
    public void ProgressOfAnotherEditionIsRefused()
    {
        NativeGame game = Game();
        LauncherController controller = game.Controller();
        // The game_id matches but the edition_id does not, and that one mismatch is enough for
        // InvalidDataException.
        game.Write(Progress, """{ "game_id": "lagoon", "edition_id": "other", "achievements": {} }""");
        Assert.Throws<InvalidDataException>(controller.ReadAchievements);
    }
}
