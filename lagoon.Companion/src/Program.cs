/*
 * Entry point with three paths: it imports a ROM given on the command line, hands a smoke test to
 * CompanionApplication, or shows the Windows launcher. Before the launcher it shows RomSetupForm
 * when --rom-setup is passed or the adapter reports that setup is needed. A self-removing Idle
 * handler applies the executable's icon to the first open forms. RomSetupForm lets the user pick a
 * file, runs the adapter's import while showing progress in a status label, and refuses to close
 * while that import is running.
 */
using Companion.Launcher.Core;
using Companion.Launcher.Windows;

/// <summary>Starts Lagoon's Windows launcher window.</summary>
internal static class Program
{
    /// <summary>Builds the controller-driven window and enters its message loop.</summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var icon = Icon.ExtractAssociatedIcon(Path.Combine(AppContext.BaseDirectory, "lagoon.Companion.exe"));
        // Declared first so the lambda can refer to itself when it unsubscribes.
        EventHandler keepIcon = null!;
        keepIcon = (_, _) =>
        {
            // Idle can fire before any form exists, so the handler stays subscribed until at least
            // one form is open, then sets the icons once and removes itself.
            if (Application.OpenForms.Count == 0) return;
            foreach (Form form in Application.OpenForms) form.Icon = icon;
            Application.Idle -= keepIcon;
        };
        Application.Idle += keepIcon;
        try
        {
            var adapter = new GameAdapter();
            // Only the exact two-argument form starting with --import-rom is accepted; the import
            // is awaited synchronously, and failures reach the catch below, which reports them on
            // stderr only.
            if (args.Length == 2 && args[0] == "--import-rom")
            {
                adapter.ImportRomAsync(args[1]).GetAwaiter().GetResult();
                Console.WriteLine("ROM verified. Setup complete. Ready to Play.");
                return 0;
            }
            // Returns before the DPI and visual-style setup and before any setup dialog.
            if (args.Contains("--smoke-test"))
                return CompanionApplication.Run(adapter, args);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (!args.Contains("--smoke-test") && (args.Contains("--rom-setup") || adapter.NeedsRomSetup))
            {
                using var picker = new RomSetupForm(adapter) { Icon = icon };
                // Cancelling or closing the setup dialog exits with 0 without opening the
                // launcher.
                if (picker.ShowDialog() != DialogResult.OK) return 0;
            }
            using var form = new LauncherForm(new LauncherController(adapter)) { Icon = icon };
            Application.Run(form);
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            // Command-line modes get no message box; the check matches these flags anywhere in
            // args.
            if (!args.Contains("--import-rom") && !args.Contains("--smoke-test"))
                MessageBox.Show(exception.Message, "Lagoon setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // Unsubscribes again for paths that end before any form opened, so the handler cannot
            // touch the disposed icon.
            Application.Idle -= keepIcon;
            icon?.Dispose();
        }
    }
}

/// <summary>Native first-run dialog that imports an ROM without involving tools.</summary>
internal sealed class RomSetupForm : Form
{
    private readonly GameAdapter adapter;
    private readonly Label status;
    private readonly Button choose;
    /// <summary>
    /// True while an import runs; the FormClosing handler cancels closing during that time.
    /// </summary>
    private bool busy;

    internal RomSetupForm(GameAdapter adapter)
    {
        this.adapter = adapter;
        Text = "Welcome to Lagoon";
        ClientSize = new(620, 330);
        MinimumSize = new(580, 330);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 18, 26);
        ForeColor = Color.WhiteSmoke;
        Font = new("Segoe UI", 11);

        // Rows are filled in the order controls are added: title 42 px, description 80 px, status
        // takes the rest, button 48 px.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(28), RowCount = 4, ColumnCount = 1 };
        layout.RowStyles.Add(new(SizeType.Absolute, 42));
        layout.RowStyles.Add(new(SizeType.Absolute, 80));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 48));
        layout.Controls.Add(new Label
        {
            Text = "Choose your Lagoon ROM",
            Font = new(Font, FontStyle.Bold),
            Dock = DockStyle.Fill,
            AutoSize = false
        });
        layout.Controls.Add(new Label
        {
            Text = "Select your original Lagoon USA .sfc or .smc file. " +
                "If it is in a ZIP, extract it first. Choose the file itself, not its folder.\n" +
                "Your ROM stays where it is. No downloads or compiler needed.",
            Dock = DockStyle.Fill
        });
        status = new Label { Text = "We will check your ROM and prepare the game automatically.", Dock = DockStyle.Fill };
        layout.Controls.Add(status);
        choose = new Button
        {
            Text = "Choose ROM file…",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(173, 141, 255),
            ForeColor = Color.Black
        };
        choose.Click += async (_, _) => await ChooseAsync();
        layout.Controls.Add(choose);
        Controls.Add(layout);
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }

    /// <summary>Runs the native picker off the UI thread and reports validation progress.</summary>
    private async Task ChooseAsync()
    {
        using var picker = new OpenFileDialog
        {
            Title = "Choose the original Lagoon USA ROM file",
            Filter = "SNES ROM (*.sfc;*.smc)|*.sfc;*.smc|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        busy = true;
        choose.Enabled = false;
        status.Text = "Verifying ROM and preparing Lagoon…";
        try
        {
            // Progress is created on the UI thread, so its callback updates the status label on
            // that thread.
            await adapter.ImportRomAsync(picker.FileName, new Progress<OperationProgress>(progress => status.Text = progress.Detail));
            // Cleared before Close so the FormClosing handler does not cancel this dialog's own
            // close.
            busy = false;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            // On failure the dialog stays open with the error shown, and the finally block
            // re-enables the button so another file can be chosen.
            status.Text = exception.Message;
        }
        finally
        {
            busy = false;
            choose.Enabled = true;
        }
    }
}
