/*
 * Reads an achievement catalog and, when one exists, a progress file keyed by achievement id, and
 * merges them into one AchievementSnapshot whose entries follow the catalog's order. A missing
 * catalog gives an empty snapshot titled "Achievements". A missing progress file leaves every
 * entry locked with progress 0. Progress whose game, edition or seed id differs from the caller's
 * is refused with InvalidDataException rather than shown.
 */
using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>Joins an achievement catalog with the progress file the game writes.</summary>
public static class AchievementJsonReader
{
    public static AchievementSnapshot Read(string catalogPath, string progressPath, string gameId, string editionId, string? seedId)
    {
        if (!File.Exists(catalogPath)) return new("Achievements", []);
        using JsonDocument catalog = JsonDocument.Parse(File.ReadAllBytes(catalogPath));
        using JsonDocument? progress = File.Exists(progressPath) ? JsonDocument.Parse(File.ReadAllBytes(progressPath)) : null;
        JsonElement? earned = null;
        if (progress is not null)
        {
            JsonElement root = progress.RootElement;
            // Text returns null for an absent key, a JSON null or a non-string. So "seed_id":
            // null, or no seed_id at all, matches a null seedId.
            if (Text(root, "game_id") != gameId || Text(root, "edition_id") != editionId || Text(root, "seed_id") != seedId)
                throw new InvalidDataException("Achievement progress belongs to another game, edition or seed.");
            earned = root.TryGetProperty("achievements", out JsonElement entries) ? entries : null;
        }
        var result = new List<AchievementEntry>();
        foreach (JsonElement item in catalog.RootElement.GetProperty("achievements").EnumerateArray())
        {
            string id = item.GetProperty("id").GetString()!;
            JsonElement state = default;
            // Known is true only when the progress file has an entry for this id. Otherwise state
            // stays default, and the && guards below keep it from being read.
            bool known = earned is { } all && all.TryGetProperty(id, out state);
            // A missing title falls back to the id and a missing target to 1. For example,
            // "collector" with progress 2 and target 5 gives Progress 2, Target 5, UnlockedAt 0.
            result.Add(new(id, Text(item, "title") ?? id, Text(item, "description") ?? "",
                known && state.TryGetProperty("unlocked_at", out JsonElement unlocked) ? unlocked.GetInt64() : 0,
                known && state.TryGetProperty("progress", out JsonElement count) ? count.GetInt32() : 0,
                item.TryGetProperty("target", out JsonElement target) ? target.GetInt32() : 1));
        }
        return new(Text(catalog.RootElement, "title") ?? "Achievements", result);
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
