/*
 * IGameAdapter is the set of calls the launcher makes for one game: read and save settings, judge
 * readiness, build a launch plan, read achievements and run setup, each for a chosen profile.
 * JsonGameAdapterBase supplies the settings half and leaves the other four to the concrete game.
 * It keeps each profile's values in dataRoot/game id/profile id/settings.json through a
 * JsonSettingsStore. Saving checks the values before the store is touched.
 */
using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>What the launcher asks of one game.</summary>
public interface IGameAdapter
{
    GameDefinition Definition { get; }
    IReadOnlyList<ProfileDescriptor> Profiles { get; }
    SettingsSnapshot ReadSettings(ProfileDescriptor profile);
    /// <summary>
    /// In the base implementation, expectedRevision goes to JsonSettingsStore.Write. That call
    /// throws SettingsConflictException when the file's hash no longer matches the revision.
    /// </summary>
    void ApplySettings(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, string expectedRevision);
    Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);
    LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume);
    AchievementSnapshot ReadAchievements(ProfileDescriptor profile);
    Task SetupAsync(ProfileDescriptor profile, IProgress<OperationProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>An adapter whose settings live in one JSON file a profile under dataRoot.</summary>
public abstract class JsonGameAdapterBase(GameDefinition definition, IReadOnlyList<ProfileDescriptor> profiles, string dataRoot) : IGameAdapter
{
    public GameDefinition Definition { get; } = definition;

    public IReadOnlyList<ProfileDescriptor> Profiles { get; } = profiles;

    /// <summary>dataRoot/game id/profile id.</summary>
    protected string ProfileDirectory(ProfileDescriptor profile) => Path.Combine(dataRoot, Definition.Id, profile.Id);

    /// <summary>
    /// A new store is built on each call and holds only the path, so nothing is cached between a
    /// read and a later write.
    /// </summary>
    protected JsonSettingsStore Store(ProfileDescriptor profile) => new(Path.Combine(ProfileDirectory(profile), "settings.json"));

    public virtual SettingsSnapshot ReadSettings(ProfileDescriptor profile) => Store(profile).Read();

    public virtual void ApplySettings(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, string expectedRevision)
    {
        // Errors for declared options come first, then game-specific ones. All messages are
        // gathered, so one exception lists every problem instead of only the first.
        string[] errors = OptionValidation.Validate(Definition, values).Concat(ValidateCustom(profile, values)).ToArray();
        // Throwing here comes before Store(...).Write, so a refused value never reaches disk and
        // the revision is not even checked.
        if (errors.Length > 0) throw new SettingsValidationException(errors);
        Store(profile).Write(values, expectedRevision);
    }

    /// <summary>Game-specific refusals beyond each option's own rules.</summary>
    protected virtual IEnumerable<string> ValidateCustom(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => [];

    public abstract Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);

    public abstract LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume);

    public abstract AchievementSnapshot ReadAchievements(ProfileDescriptor profile);

    public abstract Task SetupAsync(ProfileDescriptor profile, IProgress<OperationProgress>? progress, CancellationToken cancellationToken);
}
