/*
 * Reads portable-package.json from a package root and checks its fixed identity fields. It then
 * requires the manifest's platform label to match the running OS and architecture, hashes the game
 * executable with SHA-256 against the manifest, and, outside Windows, requires an execute
 * permission bit. Each failed check throws InvalidDataException with a message meant for the user,
 * and success simply returns.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>Validates extraction of the bundled executable shared by both launchers.</summary>
internal static class PortablePackageChecks
{
    /// <summary>The OS and CPU architecture label used in bundled package metadata.</summary>
    internal static string HostPlatform =>
        (OperatingSystem.IsLinux() ? "linux-" : OperatingSystem.IsMacOS() ? "macos-" : "windows-") +
        (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    /// <summary>Checks that a desktop manifest verifies the bundled executable.</summary>
    internal static void Validate(string root)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "portable-package.json")));
        var manifest = document.RootElement;
        if (manifest.GetProperty("format_version").GetInt32() != 1
            || manifest.GetProperty("game_id").GetString() != "lagoon"
            || manifest.GetProperty("playable").GetBoolean() is not true
            || manifest.GetProperty("mode").GetString() != "prebuilt-own-rom"
            || manifest.GetProperty("executable").GetString() != "game/LagoonSNESRecomp")
            throw new InvalidDataException("This is not a playable Lagoon desktop package.");
        // HostPlatform gives "linux-arm64" for Linux on Arm64, for example; any OS that is neither
        // Linux nor macOS counts as windows, and any architecture other than Arm64 counts as x64.
        if (manifest.GetProperty("platform").GetString() != HostPlatform)
            throw new InvalidDataException("Download the Lagoon package for this operating system and architecture.");
        var executable = Path.Combine(root, "game", "LagoonSNESRecomp");
        var expected = manifest.GetProperty("game_sha256").GetString()!;
        using var executableBytes = File.OpenRead(executable);
        // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept
        // lowercase manifest hashes; a null game_sha256 never compares equal and throws here.
        if (!Convert.ToHexString(SHA256.HashData(executableBytes)).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The game executable differs from this package. Extract a fresh release.");
        // One execute bit for user, group or other is enough to pass.
        if (!OperatingSystem.IsWindows()
            && (File.GetUnixFileMode(executable) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) == 0)
            throw new InvalidDataException("The game is not executable. Extract the release preserving Unix permissions.");
    }
}
