/*
 * Builds the launcher window around the given adapter and either shows it interactively or, with
 * --smoke-test, renders it to a page and prints a JSON summary, returning 0 on success and 1 on
 * any exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Companion.Launcher.Core;

namespace Companion.Launcher.Windows;

/// <summary>Launches a game-specific shell through one WinForms launcher workflow.</summary>
public static class CompanionApplication
{
    [STAThread]
    public static int Run(IGameAdapter adapter, string[]? args = null)
    {
        // When no args are passed, element 0 of the process command line (the executable path) is
        // dropped.
        args ??= Environment.GetCommandLineArgs().Skip(1).ToArray();
        try
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using var launcher = new LauncherForm(new LauncherController(adapter));
            int smoke = Array.IndexOf(args, "--smoke-test");
            if (smoke >= 0)
            {
                // The token after --smoke-test is taken as the page path unless it is absent or
                // begins with "--"; otherwise a unique temp path is generated.
                string path = smoke + 1 < args.Length && !args[smoke + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[smoke + 1]
                    : Path.Combine(Path.GetTempPath(), "CompanionLauncher-smoke-" + Guid.NewGuid().ToString("N"));
                var rendered = launcher.RenderSmokeTest(path);
                Console.WriteLine(JsonSerializer.Serialize(new { success = true, page = Path.GetFullPath(path), renderedControls = rendered.Count }));
            }
            else
            {
                Application.Run(launcher);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            // Smoke runs report only to stderr, since a modal message box would wait for a user.
            if (!args.Contains("--smoke-test", StringComparer.Ordinal))
                MessageBox.Show(ex.Message, "Companion could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
