/*
 * Adapts one game to the companion launcher. It locates the project root, builds option defaults
 * that differ between a packaged preview and a development checkout, and verifies the ROM by size
 * and SHA-256 before launch. Launcher values come from base.ReadSettings, while NativeSettings
 * merges in and writes the engine-side values; ApplySettings sends each write to one or both
 * stores under a file lock and a revision check. CheckReady gates NeedsRomSetup and
 * BuildLaunchPlan. In packaged builds, ImportRomAsync stores a verified ROM path and then runs
 * SetupAsync, whose external script writes a marker that CheckReady compares against the package
 * manifest.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Companion.Launcher.Core;
namespace lagoon.Companion;
public sealed class GameAdapter : JsonGameAdapterBase
{
    /// <summary>
    /// Walks up from the application's base directory and returns the first ancestor holding either
    /// marker file; if none is found before the filesystem root, it returns the base directory
    /// itself.
    /// </summary>
    private static string FindProject()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName,
                "rom_identity.txt")) || File.Exists(Path.Combine(d.FullName, "portable-package.json"))) return d.FullName;
        return AppContext.BaseDirectory;
    }
    /// <summary>
    /// Static initializers run in textual order, so Project is set before the fields below read it
    /// to pick package kind and default paths.
    /// </summary>
    private static readonly string Project = FindProject();
    private static readonly bool PortablePackage =
        File.Exists(Path.Combine(Project, "portable-package.json"));
    /// <summary>
    /// A portable package also counts as a preview, so every PreviewPackage branch applies to it;
    /// PortablePackage only adds package validation and picks the setup script and manifest name.
    /// </summary>
    private static readonly bool PreviewPackage = PortablePackage ||
        File.Exists(Path.Combine(Project, "windows-preview.json"));
    private static readonly string EngineName = OperatingSystem.IsWindows() ? "LagoonSNESRecomp.exe" : "LagoonSNESRecomp";
    private static readonly string DefaultBuild = Path.Combine(Project, PreviewPackage ? "game" : "build");
    /// <summary>
    /// The option list is the three path options followed by every NativeSettings option. In a
    /// preview the ROM default is empty, so the first launch has no ROM; a checkout defaults to a
    /// ROM file one folder above the project.
    /// </summary>
    private static readonly GameDefinition Game = new("lagoon", "Lagoon", "100% native game CPU · widescreen and quality of life",
        [.. new[]
        {
            new OptionDefinition("engine.path", "Game", "Native executable", OptionKind.Path, OptionValue.From(Path.Combine(DefaultBuild, EngineName)),
                PreviewPackage ? "The bundled native Lagoon executable." : "The locally built Lagoon executable."),
            new OptionDefinition("rom.path", "Game", "Original USA ROM", OptionKind.Path,
                OptionValue.From(PreviewPackage ? "" : Path.GetFullPath(Path.Combine(Project, "..", "Lagoon (USA).sfc"))),
                "Choose the actual Lagoon (USA).sfc or .smc file, not its folder or a ZIP. First launch opens a file picker and prepares the game automatically."),
            new OptionDefinition("config.path", "Game", "Native settings file", OptionKind.Path,
                OptionValue.From(Path.Combine(Project, PreviewPackage ? "local/config.ini" : "build/config.ini")),
                "After first setup, native saves and settings stay beside the game.")}, .. NativeSettings.Options], PreviewPackage);
    /// <summary>
    /// The data root is the explicit argument, then the COMPANION_DATA_ROOT environment variable,
    /// then local/companion for a preview or the desktop default. The body sets a static flag on
    /// NativeSettings, so the layout is shared by all instances.
    /// </summary>
    public GameAdapter(string? dataRoot = null) : base(Game, [new("original", "Original", "original")],
        dataRoot ?? Environment.GetEnvironmentVariable("COMPANION_DATA_ROOT") ?? (PreviewPackage ? Path.Combine(Project, "local", "companion") : CompanionDataPaths.DesktopRoot()))
        => NativeSettings.PreviewLayout = PreviewPackage;
    /// <summary>
    /// Evaluates readiness of the first profile, the only one passed to the base, using its merged
    /// launcher and native settings.
    /// </summary>
    public bool NeedsRomSetup => !CheckReady(Profiles[0], ReadSettings(Profiles[0]).Values).Ready;
    public static string VerifyRom(string path)
    {
        // Strips surrounding whitespace and then quotes, so a pasted value such as "
        // \"D:\\roms\\game.sfc\"" becomes D:\roms\game.sfc.
        path = path.Trim().Trim('"');
        if (Directory.Exists(path)) throw new InvalidDataException("Choose the ROM file inside this folder, not the folder itself.");
        if (!File.Exists(path)) throw new InvalidDataException("ROM file not found. Choose your Lagoon USA .sfc or .smc file.");
        if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(path).Equals(".7z", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Extract your ROM archive first, then choose the .sfc or .smc file inside it.");
        using var stream = File.OpenRead(path);
        // Size is checked before hashing so that the size the message ties to a copier header gets
        // its own error; any other wrong size skips the hash through short-circuit evaluation.
        if (stream.Length == 1049088) throw new InvalidDataException("This ROM has a copier header. This release requires the clean, unheadered 1 MiB Lagoon USA ROM.");
        // Only Length has been read, so the stream is still at position zero and the whole file is
        // hashed against the fixed digest.
        if (stream.Length != 1048576 ||
            !Convert.ToHexString(SHA256.HashData(stream)).Equals("46C811F0CACFFE8F20E1D63072D25D7C47E9BB3FD5124851FD05ACA9884D21FB", StringComparison.Ordinal))
            throw new InvalidDataException("This is not the supported clean Lagoon USA ROM. Use the original unpatched 1 MiB USA release; QoL changes are already built in.");
        // Returns an absolute path, which CheckReady and SetupAsync require through
        // IsPathFullyQualified.
        return Path.GetFullPath(path);
    }
    public async Task ImportRomAsync(string path, IProgress<OperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Hashing runs on a pool thread; the token only prevents the task from starting and does
        // not interrupt a hash already running.
        var rom = await Task.Run(() => VerifyRom(path), cancellationToken);
        // Reads the base store directly so that only launcher-stored values are rewritten, and the
        // write passes back the revision read here.
        var p = Profiles[0]; var snapshot = base.ReadSettings(p);
        snapshot.Values["rom.path"] = OptionValue.From(rom);
        Store(p).Write(snapshot.Values, snapshot.Revision);
        // A preview runs full setup at once. A checkout only records the path, so the check below
        // fails unless the engine and config files already exist.
        if (PreviewPackage) await SetupAsync(p, progress, cancellationToken);
        if (NeedsRomSetup) throw new InvalidDataException("ROM verified, but the game package is incomplete. Extract the complete release into a writable folder.");
    }
    public override AchievementSnapshot ReadAchievements(ProfileDescriptor profile)
    {
        var settings = ReadSettings(profile);
        var engine = settings.Values["engine.path"].GetString() ?? Path.Combine(DefaultBuild, EngineName);
        // If the engine path has no directory part, the default build folder is used to locate the
        // catalog and saves.
        var exeDirectory = Path.GetDirectoryName(engine) ?? DefaultBuild;
        var catalog = Path.Combine(exeDirectory, "assets", "achievements", "catalog.json");
        // Prefers a catalog shipped beside the executable and falls back to the project's assets
        // copy.
        if (!File.Exists(catalog)) catalog = Path.Combine(Project, "assets", "achievements", "catalog.json");
        // Preview saves live under local/saves, the same folder that BuildLaunchPlan's relative
        // --save-root "saves" resolves to from working directory local.
        var saves = PreviewPackage ? Path.Combine(Project, "local", "saves") : Path.Combine(exeDirectory, "saves");
        return ReadAchievementFiles(catalog, saves);
    }
    internal static AchievementSnapshot ReadAchievementFiles(string catalog, string saveRoot)
    {
        var progress = Path.Combine(saveRoot, "Achievements",
            "lagoon", "native-qol", "unseeded", "progress.json");
        var snapshot = AchievementJsonReader.Read(catalog, progress,
            "lagoon", "native-qol", null);
        // Entries whose id starts with "secret." and whose UnlockedAt is zero get a neutral title
        // and description; unlocked and non-secret entries pass through unchanged.
        return snapshot with { Entries = [.. snapshot.Entries.Select(entry =>
            entry.Id.StartsWith("secret.", StringComparison.Ordinal) && entry.UnlockedAt == 0
                ? entry with { Title = "A familiar stranger", Description = "Find a traveler who has taken a wrong turn." }
                : entry)] };
    }
    public override SettingsSnapshot ReadSettings(ProfileDescriptor profile)
    {
        var snapshot = base.ReadSettings(profile);
        // Adds defaults only for launcher options missing from the store, and TryAdd keeps stored
        // values. Native options are skipped here because NativeSettings.Read fills them.
        foreach (var option in Definition.Options.Where(x => !NativeSettings.IsNative(x.Id)))
            snapshot.Values.TryAdd(option.Id, option.DefaultValue.Clone());
        return NativeSettings.Read(snapshot);
    }
    public override void ApplySettings(ProfileDescriptor profile,
        IReadOnlyDictionary<string, JsonElement> values, string expectedRevision)
    {
        // Definition rules and ValidateCustom are both checked before any file is touched, and all
        // errors are thrown together.
        var errors = OptionValidation.Validate(Definition, values).Concat(ValidateCustom(profile, values)).ToArray();
        if (errors.Length > 0) throw new SettingsValidationException(errors);
        Directory.CreateDirectory(ProfileDirectory(profile));
        // Opening with FileShare.None fails with IOException while another holder has the file
        // open, so concurrent applies for a profile cannot interleave; the lock is released when
        // the method returns.
        using var _ = new FileStream(Path.Combine(ProfileDirectory(profile), "native-settings.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var current = ReadSettings(profile);
        // The revision is compared after taking the lock, so an edit based on a stale read throws
        // a conflict instead of overwriting.
        if (current.Revision != expectedRevision) throw new SettingsConflictException();
        var stored = base.ReadSettings(profile);
        // A preview whose setup has not yet produced both the engine and config files cannot take
        // native values, so only launcher values are saved.
        if (PreviewPackage &&
            (!File.Exists(current.Values["engine.path"].GetString()) || !File.Exists(current.Values["config.path"].GetString())))
        {
            // Native keys may only be resubmitted unchanged. The comparison uses raw JSON text, so
            // 1 and 1.0 count as different.
            if (values.Any(x => NativeSettings.IsNative(x.Key) && x.Value.GetRawText() != current.Values[x.Key].GetRawText()))
                throw new InvalidDataException("Select and Apply your ROM, then run Game setup before changing native settings.");
            // Starts from stored non-native values and overlays the submitted non-native ones;
            // native values are never written on this branch.
            var previewValues = stored.Values.Where(x => !NativeSettings.IsNative(x.Key))
                .ToDictionary(x => x.Key, x => x.Value.Clone(), StringComparer.Ordinal);
            foreach (var kvp in values.Where(x => !NativeSettings.IsNative(x.Key)))
                previewValues[kvp.Key] = kvp.Value.Clone();
            Store(profile).Write(previewValues, stored.Revision);
            return;
        }
        // Both path keys must be present in the submitted values.
        var pathsChanged = new[] { "engine.path", "config.path" }.Any(key => values[key].GetString() != current.Values[key].GetString());
        // When either path changed, the new sources are validated and only launcher values are
        // saved; submitted native values are not applied in that call.
        if (pathsChanged) NativeSettings.ValidateSources(values);
        var launcherValues = stored.Values.Where(x => !NativeSettings.IsNative(x.Key))
            .ToDictionary(x => x.Key, x => x.Value.Clone(), StringComparer.Ordinal);
        foreach (var kvp in values.Where(x => !NativeSettings.IsNative(x.Key))) launcherValues[kvp.Key] = kvp.Value.Clone();
        if (pathsChanged) { Store(profile).Write(launcherValues, stored.Revision); return; }
        // Native values are applied by NativeSettings, which receives the revision recheck and the
        // launcher-store write as callbacks.
        NativeSettings.Apply(current, values, () =>
        { if (ReadSettings(profile).Revision != expectedRevision) throw new SettingsConflictException(); },
            () => Store(profile).Write(launcherValues, stored.Revision));
    }
    public override Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values)
    {
        // A preview also needs the setup marker, and the package identity in it must match the
        // manifest before the path checks run.
        if (PreviewPackage)
        {
            var ready = Path.Combine(Project, "local", "setup-ready.json");
            if (!File.Exists(ready)) return new(false, "Select your clean USA ROM and Apply, then open Game setup and Run setup.");
            try
            {
                if (PortablePackage) PortablePackageChecks.Validate(Project);
                // Strips a leading byte-order mark from the marker text before parsing it.
                using var marker = JsonDocument.Parse(File.ReadAllText(ready).TrimStart('\uFEFF'));
                using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(Project,
                    PortablePackage ? "portable-package.json" : "windows-preview.json")));
                // All three keys must match as strings. A missing key throws KeyNotFoundException
                // and a non-string value throws InvalidOperationException; both are caught below
                // as incomplete setup.
                foreach (var key in new[] { "package", "generated_manifest_sha256", "game_sha256" })
                    if (marker.RootElement.GetProperty(key).GetString() != manifest.RootElement.GetProperty(key).GetString())
                        return new(false, "Setup belongs to a different preview. Extract the new preview into a fresh folder.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
            { return new(false, "Setup readiness is incomplete. Run Game setup from a fresh extracted preview."); }
        }
        // Null path values become empty strings, which fail IsPathFullyQualified and produce the
        // not-ready message.
        var engine = values["engine.path"].GetString() ?? "";
        var rom = values["rom.path"].GetString() ?? "";
        var config = values["config.path"].GetString() ?? "";
        // Checks run in the order engine, ROM, config, so the message names the first missing
        // piece.
        if (!Path.IsPathFullyQualified(engine) || !File.Exists(engine))
            return new(false, PreviewPackage ? "Select your clean USA ROM and Apply, then open Game setup and Run setup." : "Select the locally built Lagoon executable, then Apply.");
        if (!Path.IsPathFullyQualified(rom) || !File.Exists(rom))
            return new(false, "Select your original Lagoon (USA) ROM, then Apply.");
        if (!Path.IsPathFullyQualified(config) || !File.Exists(config))
            return new(false, "Select the existing native config.ini, then Apply.");
        try
        {
            NativeSettings.ValidateSources(values);
            using var stream = File.OpenRead(rom);
            // The ROM is hashed again on every readiness check, so a file replaced after import is
            // caught; its size is not checked again here.
            return Convert.ToHexString(SHA256.HashData(stream)).Equals("46C811F0CACFFE8F20E1D63072D25D7C47E9BB3FD5124851FD05ACA9884D21FB", StringComparison.Ordinal)
                ? new(true, "Ready · original USA ROM verified. Native CPU execution.")
                : new(false, "ROM revision does not match this build. Select the clean USA ROM.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new(false, "Cannot read ROM: " + ex.Message); }
    }
    public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume)
    {
        var engine = values["engine.path"].GetString()!;
        if (!CheckReady(profile, values).Ready) throw new InvalidOperationException("Game content is not ready.");
        // Resume is rejected only after readiness, so a profile that is not ready reports that
        // error first.
        if (resume) throw new NotSupportedException("Quick-save resume is not exposed by this adapter yet.");
        var args = new List<string> { "--no-launcher", "--rom", values["rom.path"].GetString()!, "--config", values["config.path"].GetString()! };
        if (PreviewPackage) args.AddRange(["--save-root", "saves"]);
        // A preview runs from local so the relative save root lands in local/saves; a checkout
        // runs from the engine's own folder.
        return new(engine, PreviewPackage ? Path.Combine(Project, "local") : Path.GetDirectoryName(engine), args);
    }
    public override async Task SetupAsync(ProfileDescriptor profile, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        if (!PreviewPackage) throw new InvalidOperationException("First-run setup is provided by a packaged release. Development checkouts use tools/regen.sh.");
        // Captures the launcher-store revision before the long-running script, so edits made while
        // it runs are detected afterward.
        var storedBefore = base.ReadSettings(profile);
        var current = ReadSettings(profile);
        var rom = current.Values["rom.path"].GetString() ?? "";
        if (!Path.IsPathFullyQualified(rom) || !File.Exists(rom)) throw new InvalidDataException("Select an existing absolute ROM path on Game, then Apply.");
        using (var stream = File.OpenRead(rom))
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals("46C811F0CACFFE8F20E1D63072D25D7C47E9BB3FD5124851FD05ACA9884D21FB", StringComparison.Ordinal))
                throw new InvalidDataException("Select the clean, unheadered Lagoon USA ROM. Patched and different revisions are unsupported.");
        progress?.Report(new("Verifying your ROM and preparing local settings. No downloads are needed.", 0));
        // A portable package runs the Python setup script with the project root and ROM. Otherwise
        // the system PowerShell runs the Windows script without a profile and with execution
        // policy bypassed for that process.
        var plan = PortablePackage
            ? new LaunchPlan("python3", Project, [Path.Combine(Project, "scripts", "setup_portable.py"), "--root", Project, "--rom", rom])
            : new LaunchPlan(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe"), Project,
                ["-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(Project, "scripts", "setup_windows.ps1"), "-Rom", rom]);
        if (PortablePackage) PortablePackageChecks.Validate(Project);
        var result = await SetupProcessRunner.RunAsync(plan, cancellationToken);
        // A non-zero exit throws with the standard error text first and the standard output after
        // it.
        if (result.ExitCode != 0) throw new InvalidOperationException("Setup failed. Existing saves and runtime were preserved.\n" + result.StandardError + "\n" + result.StandardOutput);
        cancellationToken.ThrowIfCancellationRequested();
        // The engine and config paths come from the marker the script wrote, not from earlier
        // settings.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Project, "local", "setup-ready.json")).TrimStart('\uFEFF'));
        var exe = doc.RootElement.GetProperty("executable").GetString()!;
        var cfg = doc.RootElement.GetProperty("config").GetString()!;
        if (!File.Exists(exe) || !File.Exists(cfg)) throw new InvalidDataException("Setup did not produce a complete playable installation.");
        // If the store changed during setup, this throws a conflict. The store is then read again
        // so that only the three paths are overwritten.
        if (base.ReadSettings(profile).Revision != storedBefore.Revision) throw new SettingsConflictException();
        var snapshot = base.ReadSettings(profile);
        snapshot.Values["engine.path"] = OptionValue.From(exe);
        snapshot.Values["config.path"] = OptionValue.From(cfg);
        snapshot.Values["rom.path"] = OptionValue.From(rom);
        Store(profile).Write(snapshot.Values, snapshot.Revision);
        // Progress runs from 0 at start to 1 on completion, with no intermediate reports.
        progress?.Report(new("Setup complete. Ready to Play.", 1));
    }
}
