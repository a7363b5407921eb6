/*
 * Starts the built companion executable as a child process in different modes and checks its exit
 * code, output and files. Each run points COMPANION_DATA_ROOT at a new folder. In smoke-test mode
 * the program renders its pages to PNG files and prints a JSON summary line. The tests compare the
 * rendered page count, the draft proof, the extra setup page shown when a package marker file is
 * present, and the refusal messages from ROM import.
 */
using System.Text.Json;
using Companion.Launcher.Core;

namespace Companion.Tests;

/// <summary>Runs the built program as a user does: its .exe on Mono, under the test run's display.</summary>
public sealed class ProgramTests
{
    /// <summary>
    /// One root is shared by the whole class, and each run and test adds its own subfolder under
    /// it.
    /// </summary>
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "companion-program-" + Guid.NewGuid().ToString("N"));

    private static SetupProcessResult Run(string folder, params string[] args)
    {
        // This sets the variable for the whole test process, so every child started afterwards
        // sees a fresh, empty data folder.
        Environment.SetEnvironmentVariable("COMPANION_DATA_ROOT", Path.Combine(Temp, Guid.NewGuid().ToString("N")));
        string exe = Path.Combine(folder, "lagoon.Companion.exe");
        // If the test host runs on Mono, which has the Mono.Runtime type, the exe is passed to
        // mono as its first argument; otherwise it is started directly.
        LaunchPlan plan = Type.GetType("Mono.Runtime") is null ? new(exe, folder, args) : new("mono", folder, [exe, .. args]);
        return SetupProcessRunner.RunAsync(plan, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static int SmokeTest(string folder, string output)
    {
        SetupProcessResult result = Run(folder, "--smoke-test", output);
        // Standard error serves as the failure message, so a crash shows its own output.
        Assert.True(result.ExitCode == 0, result.StandardError);
        using JsonDocument line = JsonDocument.Parse(result.StandardOutput.Trim().Split('\n').Last());
        Assert.True(line.RootElement.GetProperty("success").GetBoolean());
        // The reported count must equal the number of PNG files written, so no page is claimed
        // without an image.
        Assert.Equal(line.RootElement.GetProperty("renderedControls").GetInt32(), Directory.GetFiles(output, "*.png").Length);
        return line.RootElement.GetProperty("renderedControls").GetInt32();
    }

    [Fact]
    public void SmokeTestRendersEveryPageAndProvesTheDraftControls()
    {
        string output = Path.Combine(Temp, "smoke");
        // The plain build output renders ten pages.
        Assert.Equal(10, SmokeTest(AppContext.BaseDirectory, output));
        using JsonDocument report = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "smoke-test.json")));
        JsonElement proof = report.RootElement.GetProperty("draftProof");
        Assert.True(proof.GetProperty("available").GetBoolean());
        Assert.True(proof.GetProperty("revertRestoredSavedOptions").GetBoolean());
    }

    [Fact]
    public void APackagedLayoutAddsTheGameSetupPage()
    {
        string package = Directory.CreateDirectory(Path.Combine(Temp, "package")).FullName;
        // Only the .dll and .exe files are copied, so the package holds the program without the
        // rest of the build folder.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(file => file.EndsWith(".dll") || file.EndsWith(".exe")))
            File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
        // An empty JSON object in windows-preview.json is enough to make the program treat the
        // folder as a package.
        File.WriteAllText(Path.Combine(package, "windows-preview.json"), "{}");
        string output = Path.Combine(Temp, "package-smoke");
        // Eleven is the ten plain pages plus the setup page, which is written as 10-setup.png.
        Assert.Equal(11, SmokeTest(package, output));
        Assert.True(File.Exists(Path.Combine(output, "10-setup.png")));
    }

    [Theory]
    [InlineData("missing.sfc", "ROM file not found. Choose your Lagoon USA .sfc or .smc file.")]
    [InlineData("folder", "Choose the ROM file inside this folder, not the folder itself.")]
    [InlineData("archive.zip", "Extract your ROM archive first, then choose the .sfc or .smc file inside it.")]
    [InlineData("headered.sfc", "This ROM has a copier header. This release requires the clean, unheadered 1 MiB Lagoon USA ROM.")]
    [InlineData("other.sfc", "This is not the supported clean Lagoon USA ROM. Use the original unpatched 1 MiB USA release; QoL changes are already built in.")]
    public void ImportRomRefusesAllButTheCleanRom(string name, string message)
    {
        // This creates roms/folder and returns its parent, so the "folder" case names a real
        // directory while missing.sfc never exists.
        string folder = Directory.CreateDirectory(Path.Combine(Temp, "roms", "folder")).Parent!.FullName;
        File.WriteAllText(Path.Combine(folder, "archive.zip"), "zip");
        // This file is 512 bytes longer than 1048576, which draws the copier-header message.
        // other.sfc is all zeros at exactly that size, so only its content can reject it.
        File.WriteAllBytes(Path.Combine(folder, "headered.sfc"), new byte[1049088]);
        File.WriteAllBytes(Path.Combine(folder, "other.sfc"), new byte[1048576]);
        SetupProcessResult result = Run(AppContext.BaseDirectory, "--import-rom", Path.Combine(folder, name));
        // Every refusal exits with code 1 and writes its message to standard error.
        Assert.Equal(1, result.ExitCode);
        Assert.Contains(message, result.StandardError);
    }
}
