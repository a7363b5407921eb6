/*
 * Tests the launcher core without a user interface. The readiness check names the next missing
 * setup step and blocks the launch plan. Game processes start in the requested folder with their
 * arguments passed unchanged. The setup runner returns the exit code and both output streams, and
 * kills its child when cancelled. Portable package validation refuses any manifest that names the
 * wrong game, platform or hash, or an executable without the execute bit. Each test works in its
 * own temporary folder made by Folder.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using Companion.Launcher.Core;

namespace Companion.Tests;

public sealed class PlayAndSetupTests
{
    /// <summary>
    /// Each call creates a new uniquely named folder under the system temp directory; nothing here
    /// deletes it afterwards.
    /// </summary>
    private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "companion-run-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void ReadinessNamesWhatIsMissingAndBlocksTheLaunch()
    {
        var game = new NativeGame();
        var controller = new LauncherController(game.Adapter);
        Assert.Equal("Select the locally built Lagoon executable, then Apply.", controller.GetReadiness().Summary);
        controller.SetOption("engine.path", OptionValue.From(game.Engine));
        Assert.Equal("Select your original Lagoon (USA) ROM, then Apply.", controller.GetReadiness().Summary);
        // A file of 1048576 'x' characters gets past the ROM prompt, but once the config is set it
        // is reported as the wrong revision.
        controller.SetOption("rom.path", OptionValue.From(game.Write("Lagoon (USA).sfc", new string('x', 1048576))));
        Assert.Equal("Select the existing native config.ini, then Apply.", controller.GetReadiness().Summary);
        controller.SetOption("config.path", OptionValue.From(game.Config));
        Assert.Equal(new Readiness(false, "ROM revision does not match this build. Select the clean USA ROM."), controller.GetReadiness());
        // While readiness is false, BuildLaunchPlan throws instead of returning a plan.
        Assert.Equal("Game content is not ready.", Assert.Throws<InvalidOperationException>(() => controller.BuildLaunchPlan(false)).Message);
    }

    [Fact]
    public void TheGameStartsInItsFolderWithEveryArgumentIntact()
    {
        string folder = Folder();
        // These cover spaces, double quotes, an apostrophe, a backslash and an empty string, which
        // a naively joined command line would split, strip or drop.
        string[] arguments = ["with space", "with \"quotes\"", "it's", "back\\slash", ""];
        using RunningGame game = ProcessGameRuntime.Start(new("/bin/sh", folder, ["-c", "pwd > out.txt; printf '[%s]\\n' \"$@\" >> out.txt", "sh", .. arguments]));
        Assert.True(SpinWait.SpinUntil(() => game.HasExited, 10000));
        // The first line is the working folder that pwd printed, followed by each argument in
        // brackets, so an empty argument must appear as "[]".
        Assert.Equal([folder, .. arguments.Select(argument => "[" + argument + "]")], File.ReadAllLines(Path.Combine(folder, "out.txt")));
        // A missing executable fails inside Start with a Win32Exception rather than returning a
        // game.
        Assert.Throws<Win32Exception>(() => ProcessGameRuntime.Start(new(Path.Combine(folder, "missing"), folder, [])));
    }

    [Fact]
    public async Task SetupRunnerReturnsWhatTheProcessPrintedAndCancellingKillsIt()
    {
        SetupProcessResult result = await SetupProcessRunner.RunAsync(new("/bin/sh", null, ["-c", "echo out; echo err >&2; exit 3"]), CancellationToken.None);
        Assert.Equal(new SetupProcessResult(3, "out\n", "err\n"), result);

        string pidFile = Path.Combine(Folder(), "pid");
        using var cancellation = new CancellationTokenSource();
        // pidFile arrives as $0, and exec replaces the shell with sleep, so the recorded pid
        // belongs to the process that cancellation must kill.
        Task<SetupProcessResult> running = SetupProcessRunner.RunAsync(new("/bin/sh", null, ["-c", "echo $$ > \"$0\"; exec sleep 60", pidFile]), cancellation.Token);
        // Waiting for the trailing newline keeps the pid from being read while half written.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith("\n"), 10000));
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        // The third field of /proc/<pid>/stat is the process state, and "Z" marks a process that
        // has died but is not yet reaped, which also counts as killed.
        string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
        // The stat file of a reaped process is gone, or goes while it is read.
        Assert.True(SpinWait.SpinUntil(() => { try { return File.ReadAllText(stat).Split(' ')[2] == "Z"; } catch (IOException) { return true; } }, 5000));
    }

    [Fact]
    public async Task APortablePackageMustHoldThisGamesOwnExecutable()
    {
        string root = Folder();
        string executable = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "game")).FullName, "LagoonSNESRecomp");
        File.WriteAllText(executable, "game");
        // Writes a manifest that is correct except for the one overridden field, then returns the
        // message that Validate throws for it.
        string Refusal(string gameId = "lagoon", string? platform = null, string? hash = null)
        {
            File.WriteAllText(Path.Combine(root, "portable-package.json"), JsonSerializer.Serialize(new
            {
                format_version = 1, game_id = gameId, playable = true, mode = "prebuilt-own-rom", executable = "game/LagoonSNESRecomp",
                platform = platform ?? PortablePackageChecks.HostPlatform,
                game_sha256 = hash ?? BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(executable))).Replace("-", "").ToLowerInvariant()
            }));
            return Assert.Throws<InvalidDataException>(() => PortablePackageChecks.Validate(root)).Message;
        }
        Assert.Equal("This is not a playable Lagoon desktop package.", Refusal(gameId: "other"));
        Assert.Equal("Download the Lagoon package for this operating system and architecture.", Refusal(platform: "other-x64"));
        Assert.Equal("The game executable differs from this package. Extract a fresh release.", Refusal(hash: "00"));
        // With every field correct, the remaining refusal is the execute bit, which WriteAllText
        // did not set.
        Assert.Equal("The game is not executable. Extract the release preserving Unix permissions.", Refusal());
        Assert.Equal(0, (await SetupProcessRunner.RunAsync(new("chmod", null, ["u+x", executable]), CancellationToken.None)).ExitCode);
        // After chmod u+x, Validate must return without throwing.
        PortablePackageChecks.Validate(root);
    }
}
