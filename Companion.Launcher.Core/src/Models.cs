using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>What the launcher shows for one game: its pages, options and abilities.</summary>
public sealed record GameDefinition(string Id, string Title, string Description, IReadOnlyList<OptionDefinition> Options, bool HasSetup,
    bool HasAchievements = true, bool CanResume = false)
{
    public LauncherTheme Theme { get; init; } = LauncherTheme.Default;
}

/// <summary>The launcher's colours as 0xRRGGBB values.</summary>
public sealed record LauncherTheme(int Background, int Rail, int Surface, int Line, int Text, int Muted, int Accent, int Success, int Error)
{
    public static LauncherTheme Default { get; } = new(0x10121A, 0x0B0C12, 0x1C1F2B, 0x2E3242, 0xF5F5F5, 0x9A9DB0, 0xAD8DFF, 0x6FD08C, 0xFF6B6B);
}

public sealed record ProfileDescriptor(string Id, string Title, string? EditionId = null, string? SeedId = null);

/// <summary>Settings values and the revision of the files they were read from.</summary>
public sealed record SettingsSnapshot(Dictionary<string, JsonElement> Values, string Revision);

public sealed record Readiness(bool Ready, string Summary);

public sealed record OperationProgress(string Detail, double? Fraction = null);

/// <summary>A program to start, where, and its arguments one by one.</summary>
public sealed record LaunchPlan(string FileName, string? WorkingDirectory, IReadOnlyList<string> Arguments);

/// <summary>One achievement; an UnlockedAt of 0 means it is still locked.</summary>
public sealed record AchievementEntry(string Id, string Title, string Description, long UnlockedAt, int Progress, int Target);

public sealed record AchievementSnapshot(string Title, IReadOnlyList<AchievementEntry> Entries);

/// <summary>Settings changed on disk after they were read.</summary>
public sealed class SettingsConflictException() : Exception("Settings changed since they were read. Revert, then apply your changes again.");

/// <summary>Settings values that their options refuse, one message a line.</summary>
public sealed class SettingsValidationException(IEnumerable<string> errors) : Exception(string.Join(Environment.NewLine, errors));

public static class CompanionDataPaths
{
    public static string DesktopRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Companion");
}
