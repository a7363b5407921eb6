using System.Security.Cryptography;
using System.Text;
using Companion.Launcher.Core;
using lagoon.Companion;

namespace Companion.Tests;

/// <summary>A native game's folder in a fresh temp directory, and a GameAdapter on a data root of its own.</summary>
internal sealed class NativeGame
{
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "companion-test-" + Guid.NewGuid().ToString("N"));
    internal readonly GameAdapter Adapter;

    internal NativeGame(string config = "\uFEFF[Graphics]\r\nWindowScale = 2\r\nLinearFiltering = 0\r\n; keep me\r\n[Lagoon]\r\n")
    {
        Write("game/LagoonSNESRecomp", "");
        Write("game/config.ini", config);
        Write("game/keybinds.ini", "[player1]\na = X\nb = Z\n");
        Write("game/mods/preloaded/packages/lagoon.quality/1.0.0/manifest.toml", "[[feature]]\nid = \"walk_speed\"\n");
        Write("game/mods/preloaded/packages/lagoon.soundtrack/1.0.0/manifest.toml", "[[feature]]\nid = \"x68000\"\n");
        Write("soundtrack/x68000/lagoon-x68000.msu", "");
        // An MSU1 header with loop point 0 and one sample frame.
        File.WriteAllBytes(Path.Combine(Root, "soundtrack/x68000/lagoon-x68000-1.pcm"), [.. "MSU1"u8, 0, 0, 0, 0, 1, 2, 3, 4]);
        Adapter = new GameAdapter(Path.Combine(Root, "data"));
    }

    internal string Engine => Path.Combine(Root, "game", "LagoonSNESRecomp");
    internal string Config => Path.Combine(Root, "game", "config.ini");

    internal string Write(string relative, string text)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The file's text with any byte-order mark kept.</summary>
    internal string Read(string relative) => Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Root, relative)));

    /// <summary>A launcher whose Game page points at this folder's executable and config.ini.</summary>
    internal LauncherController Controller()
    {
        var controller = new LauncherController(Adapter);
        controller.SetOption("engine.path", OptionValue.From(Engine));
        controller.SetOption("config.path", OptionValue.From(Config));
        controller.Apply();
        return controller;
    }

    /// <summary>Every file below the root with a hash of its bytes.</summary>
    internal string[] Files() => Directory.GetFiles(Root, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
        .Select(path => path + " " + Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(path)))).ToArray();
}
