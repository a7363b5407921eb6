/*
 * Keeps two copies of the selected profile's settings: saved, as the adapter last read them, and
 * Snapshot, an editable draft copied from saved under the same revision. SetOption edits only the
 * draft. Apply hands the draft and saved's revision to the adapter, then reloads both copies.
 * Readiness checks and launch plans are built from the draft, so unsaved edits count there. The
 * constructor selects the first profile and reads its settings at once.
 */
using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>Holds the selected profile and its draft settings between the window and the adapter.</summary>
public sealed class LauncherController
{
    private readonly IGameAdapter adapter;
    private SettingsSnapshot saved = null!;

    public LauncherController(IGameAdapter adapter)
    {
        this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        // Profiles[0] throws when the adapter lists no profiles.
        Profile = Profiles[0];
        Reload();
    }

    public GameDefinition Definition => adapter.Definition;

    public IReadOnlyList<ProfileDescriptor> Profiles => adapter.Profiles;

    public ProfileDescriptor Profile { get; private set; }

    /// <summary>The draft values under the revision they were read at.</summary>
    public SettingsSnapshot Snapshot { get; private set; } = null!;

    /// <summary>
    /// Compares raw JSON text per draft key. Setting 4, then 5, then 4 again therefore reads as
    /// unchanged. A key present only in saved is not counted.
    /// </summary>
    public bool HasChanges => Snapshot.Values.Any(pair =>
        !saved.Values.TryGetValue(pair.Key, out JsonElement value) || value.GetRawText() != pair.Value.GetRawText());

    public void SetOption(string id, JsonElement value)
    {
        if (Definition.Options.All(option => option.Id != id)) throw new ArgumentException("Unknown setting " + id + ".", nameof(id));
        // Clone detaches the element from any JsonDocument the caller may later dispose.
        Snapshot.Values[id] = value.Clone();
    }

    /// <summary>Saves the draft; a refusal leaves the draft as it was.</summary>
    public void Apply()
    {
        // If ApplySettings throws, Reload is skipped, so the draft and its old revision stay as
        // they were for another attempt.
        adapter.ApplySettings(Profile, Snapshot.Values, saved.Revision);
        Reload();
    }

    /// <summary>Reads the saved settings again and drops the draft.</summary>
    public void Reload() => Load(Profile);

    public void SelectProfile(string id) =>
        Load(Profiles.FirstOrDefault(profile => profile.Id == id) ?? throw new ArgumentException("Unknown profile " + id + ".", nameof(id)));

    public Readiness GetReadiness() => adapter.CheckReady(Profile, Snapshot.Values);

    public LaunchPlan BuildLaunchPlan(bool resume) => adapter.BuildLaunchPlan(Profile, Snapshot.Values, resume);

    public AchievementSnapshot ReadAchievements() => adapter.ReadAchievements(Profile);

    public Task SetupAsync(IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => adapter.SetupAsync(Profile, progress, cancellationToken);

    private void Load(ProfileDescriptor profile)
    {
        SettingsSnapshot read = adapter.ReadSettings(profile);
        (Profile, saved) = (profile, read);
        // A fresh dictionary lets draft edits leave saved.Values untouched, which HasChanges
        // depends on.
        Snapshot = new(new Dictionary<string, JsonElement>(read.Values, StringComparer.Ordinal), read.Revision);
    }
}
