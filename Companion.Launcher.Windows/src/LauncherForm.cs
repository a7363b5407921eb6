/*
 * Builds the companion launcher's Windows Forms window: a navigation rail, a profile bar, a
 * scrolling page area and a footer with a status line and the Apply and Revert buttons. ShowPage
 * throws the current page away and rebuilds it from the controller each time, and the option
 * controls send every edit straight to the controller through SetOption. RefreshActions then works
 * out which buttons are enabled from three things: unapplied changes, a running setup (a non-null
 * setupCancellation) and tracked game processes. A 500 ms timer removes games that have exited,
 * and RenderSmokeTest drives the same code to screenshot every page and check how drafts behave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Forms;
using Companion.Launcher.Core;

namespace Companion.Launcher.Windows;

public sealed class LauncherForm : Form
{
    private readonly LauncherController controller;
    private readonly LauncherPalette palette;
    private readonly FlowLayoutPanel navigation = new();
    private readonly FlowLayoutPanel page = new();
    private readonly Label status = new();
    private readonly Button apply;
    private readonly Button revert;
    private readonly ComboBox profiles = new();
    /// <summary>
    /// Keyed by page key: "play", "achievements", "setup" or "section:" plus a section name. Add
    /// throws on a repeated key. Section names pass through Distinct and carry the prefix, so in
    /// practice they cannot repeat or clash with the fixed keys. RenderSmokeTest screenshots one
    /// page per key.
    /// </summary>
    private readonly Dictionary<string, Button> navigationButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps tooltips on screen for 15 seconds, long enough to read longer option help text.
    /// </summary>
    private readonly ToolTip help = new() { AutoPopDelay = 15000 };
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so RefreshRunningGames can touch controls
    /// without marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer gameTimer = new() { Interval = 500 };
    /// <summary>
    /// Each distinct section name taken from the option definitions, compared ordinally, so "Audio"
    /// and "audio" count as two sections.
    /// </summary>
    private readonly List<string> sections;
    private readonly List<RunningGame> runningGames = new();
    /// <summary>
    /// Non-null only while RunSetupAsync is running. RefreshActions, BuildSetupPage and
    /// HandleClosing all read it as the "setup busy" flag.
    /// </summary>
    private CancellationTokenSource? setupCancellation;
    /// <summary>
    /// Key of the page on screen. It is rebuilt after a profile switch, a revert, a finished setup
    /// or a game exit.
    /// </summary>
    private string currentPage = "play";
    /// <summary>
    /// playButton, resumeButton and readinessLabel point into the current page. ShowPage sets them
    /// back to null on every rebuild, and only BuildPlayPage sets them again, so RefreshActions
    /// skips them on other pages.
    /// </summary>
    private Button? playButton;
    private Button? resumeButton;
    private Label? readinessLabel;
    /// <summary>
    /// Exception from the last page build, or null. RenderSmokeTest reads it to fail on a page that
    /// could not render.
    /// </summary>
    private Exception? pageError;
    /// <summary>
    /// Set while SynchronizeProfile moves the selection in code, so ProfileChanged does not treat
    /// that as a user switch.
    /// </summary>
    private bool syncingProfile;

    public LauncherForm(LauncherController controller)
    {
        // Everything below reads controller.Definition, so a null controller is rejected before
        // any control is built.
        this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
        palette = new LauncherPalette(controller.Definition.Theme);
        sections = controller.Definition.Options
            .Select(option => option.Section)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Adds " Companion" to the window title only when the title does not already contain the
        // word in any case: "Arena" becomes "Arena Companion", while "Arena companion" is kept as
        // it is.
        Text = controller.Definition.Title.Contains("Companion", StringComparison.OrdinalIgnoreCase)
            ? controller.Definition.Title
            : controller.Definition.Title + " Companion";
        BackColor = palette.Background;
        ForeColor = palette.Text;
        Font = LauncherPalette.Font(11F);
        ClientSize = new(1120, 800);
        MinimumSize = new(960, 720);
        // Scales the fixed pixel sizes used throughout this form by the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;

        // Three rows (98 px header, filling page, 82 px footer) and two columns (218 px rail,
        // filling content). The navigation rail spans all three rows of column 0.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty };
        shell.ColumnStyles.Add(new(SizeType.Absolute, 218F));
        shell.ColumnStyles.Add(new(SizeType.Percent, 100F));
        shell.RowStyles.Add(new(SizeType.Absolute, 98F));
        shell.RowStyles.Add(new(SizeType.Percent, 100F));
        shell.RowStyles.Add(new(SizeType.Absolute, 82F));
        Controls.Add(shell);

        navigation.Dock = DockStyle.Fill;
        navigation.FlowDirection = FlowDirection.TopDown;
        navigation.WrapContents = false;
        navigation.AutoScroll = true;
        navigation.BackColor = palette.Rail;
        navigation.Padding = new(22, 28, 14, 20);
        shell.Controls.Add(navigation, 0, 0);
        shell.SetRowSpan(navigation, 3);
        Label brand = palette.Label(controller.Definition.Title, 16F, palette.Accent);
        brand.Font = LauncherPalette.Font(16F, FontStyle.Bold);
        brand.MaximumSize = new(170, 0);
        navigation.Controls.Add(brand);
        navigation.Controls.Add(palette.Label("COMPANION", 10F, palette.Muted));
        // Empty spacer panel that separates the brand labels from the navigation buttons.
        navigation.Controls.Add(new Panel { Width = 170, Height = 22, Margin = Padding.Empty });
        AddNavigation("play", "Play");
        foreach (string section in sections)
        {
            // The "section:" prefix is exactly 8 characters, and ShowPage strips it with key[8..]
            // to recover the section name.
            AddNavigation("section:" + section, section);
        }

        if (controller.Definition.HasAchievements) AddNavigation("achievements", "Achievements");
        if (controller.Definition.HasSetup) AddNavigation("setup", "Game setup");

        var profileBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new(32, 20, 28, 8), BackColor = palette.Background };
        profileBar.ColumnStyles.Add(new(SizeType.Percent, 60F));
        profileBar.ColumnStyles.Add(new(SizeType.Percent, 40F));
        profileBar.RowStyles.Add(new(SizeType.Absolute, 23F));
        profileBar.RowStyles.Add(new(SizeType.Percent, 100F));
        shell.Controls.Add(profileBar, 1, 0);
        Label titleLabel = palette.Label("YOUR GAME", 9F, palette.Muted);
        titleLabel.Margin = Padding.Empty;
        profileBar.Controls.Add(titleLabel, 0, 0);
        Label profileTitle = palette.Label(controller.Definition.Title, 14F);
        profileTitle.Font = LauncherPalette.Font(14F, FontStyle.Bold);
        profileTitle.AutoSize = false;
        profileTitle.Dock = DockStyle.Fill;
        profileTitle.AutoEllipsis = true;
        profileBar.Controls.Add(profileTitle, 0, 1);
        Label profileLabel = palette.Label("PROFILE", 9F, palette.Muted);
        profileLabel.Margin = new(16, 0, 0, 0);
        profileBar.Controls.Add(profileLabel, 1, 0);
        ConfigureChoice(profiles);
        profiles.Dock = DockStyle.Top;
        profiles.Margin = new(16, 0, 0, 0);
        profiles.AccessibleName = "Game profile";
        // Profiles are added and selected before the SelectedIndexChanged handler is attached, so
        // the first selection does not run ProfileChanged.
        foreach (ProfileDescriptor profile in controller.Profiles) profiles.Items.Add(new ProfileItem(profile));
        SynchronizeProfile();
        profiles.SelectedIndexChanged += ProfileChanged;
        profileBar.Controls.Add(profiles, 1, 1);

        page.Dock = DockStyle.Fill;
        page.FlowDirection = FlowDirection.TopDown;
        page.WrapContents = false;
        page.AutoScroll = true;
        page.Padding = new(32, 14, 28, 20);
        // Every resize recomputes child widths, so labels rewrap and rows re-measure their height.
        page.SizeChanged += delegate { ResizePage(); };
        shell.Controls.Add(page, 1, 1);

        // Columns: the status text takes the remaining width, then 116 px for Revert and 176 px
        // for Apply.
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new(32, 12, 28, 12), BackColor = palette.Rail };
        footer.ColumnStyles.Add(new(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new(SizeType.Absolute, 116F));
        footer.ColumnStyles.Add(new(SizeType.Absolute, 176F));
        status.Dock = DockStyle.Fill;
        status.ForeColor = palette.Muted;
        status.Font = LauncherPalette.Font(10F);
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.AutoEllipsis = true;
        footer.Controls.Add(status, 0, 0);
        // apply and revert must exist before the first ShowPage, because ShowPage ends in
        // RefreshActions, which sets their Enabled state.
        revert = palette.Button("Revert", () => Revert(), width: 104);
        apply = palette.Button("Apply settings", () => Apply(), primary: true, width: 164);
        footer.Controls.Add(revert, 1, 0);
        footer.Controls.Add(apply, 2, 0);
        shell.Controls.Add(footer, 1, 2);

        ShowPage("play");
        Notify("Your saved settings are loaded.");
        // The timer is started only after the first page is built, so RefreshActions never runs on
        // a half-built form.
        gameTimer.Tick += delegate { RefreshRunningGames(); };
        gameTimer.Start();
        FormClosing += HandleClosing;
    }

    /// <summary>
    /// Adds one rail button that opens the page for key. A duplicate key makes
    /// navigationButtons.Add throw.
    /// </summary>
    private void AddNavigation(string key, string title)
    {
        Button button = palette.Button(title, () => ShowPage(key), width: 172);
        button.Height = 48;
        button.Margin = new Padding(0, 0, 0, 6);
        button.AccessibleName = title;
        navigationButtons.Add(key, button);
        navigation.Controls.Add(button);
    }

    /// <summary>
    /// Rebuilds the page area from scratch, so controls always show the controller's current values
    /// instead of stale state.
    /// </summary>
    private void ShowPage(string key)
    {
        currentPage = key;
        pageError = null;
        // Layout is suspended while many controls are removed and added, and resumed after
        // ResizePage has set their widths.
        page.SuspendLayout();
        // The controls are copied to an array first, because disposing a child also removes it
        // from page.Controls and would change the collection being looped over.
        foreach (Control? item in page.Controls.Cast<Control>().ToArray()) item?.Dispose();
        page.Controls.Clear();
        playButton = resumeButton = null;
        readinessLabel = null;
        foreach (KeyValuePair<string, Button> item in navigationButtons)
        {
            // Highlights the button whose key matches the page and mutes all the others.
            item.Value.BackColor = item.Key == key ? palette.Surface : palette.Rail;
            item.Value.ForeColor = item.Key == key ? palette.Accent : palette.Muted;
            item.Value.FlatAppearance.BorderColor = item.Key == key ? palette.Line : palette.Rail;
        }

        try
        {
            // Any key that is not one of the three fixed pages is taken to be a section key, e.g.
            // "section:Audio" opens the "Audio" options. A key too short to slice throws and ends
            // up in the catch below.
            if (key == "play") BuildPlayPage();
            else if (key == "achievements") BuildAchievementsPage();
            else if (key == "setup") BuildSetupPage();
            else BuildOptionsPage(key[8..]);
        }
        catch (Exception error)
        {
            // Whatever the builder added before it threw stays on the page, and the error heading
            // is shown below it.
            ShowPageError(error);
        }

        ResizePage();
        page.ResumeLayout(true);
        // Scroll position is reset so that a newly opened page starts at its top.
        page.AutoScrollPosition = new(0, 0);
        RefreshActions();
    }

    /// <summary>
    /// Adds a large title, an optional muted description and a fixed 14 px gap before the page
    /// content.
    /// </summary>
    private void Heading(string title, string? description)
    {
        Label label = palette.Label(title, 25F);
        label.Font = LauncherPalette.Font(25F, FontStyle.Bold);
        label.Margin = new(0, 0, 0, 10);
        page.Controls.Add(label);
        if (!string.IsNullOrWhiteSpace(description)) page.Controls.Add(palette.Label(description, 11F, palette.Muted));
        page.Controls.Add(new Panel { Height = 14, Margin = Padding.Empty });
    }

    /// <summary>
    /// The Play page: profile title, readiness text, Play and Resume buttons, edition and seed
    /// details, and one tile for each section.
    /// </summary>
    private void BuildPlayPage()
    {
        Heading("Ready for another adventure?", controller.Definition.Description);
        Label selected = palette.Label(controller.Profile.Title, 14F, palette.Accent);
        selected.Font = LauncherPalette.Font(14F, FontStyle.Bold);
        page.Controls.Add(selected);
        // Empty here. RefreshActions, which runs at the end of ShowPage, fills in the readiness
        // summary and its color.
        readinessLabel = palette.Label("", 12F);
        page.Controls.Add(readinessLabel);
        // Actions inserts its panel into the page at once, so the buttons sit directly under the
        // readiness label.
        FlowLayoutPanel actions = Actions();
        playButton = palette.Button("Play", () => Launch(false), primary: true, width: 170);
        actions.Controls.Add(playButton);
        if (controller.Definition.CanResume)
        {
            resumeButton = palette.Button("Resume quick save", () => Launch(true), width: 208);
            actions.Controls.Add(resumeButton);
        }

        // Keeps only the non-blank parts, e.g. edition "A" and seed "B" give "Edition: A  ·  Seed:
        // B", and with both blank the label is empty.
        IEnumerable<string?> details = new[]
        {
            string.IsNullOrWhiteSpace(controller.Profile.EditionId) ? null : "Edition: " + controller.Profile.EditionId,
            string.IsNullOrWhiteSpace(controller.Profile.SeedId) ? null : "Seed: " + controller.Profile.SeedId
        }.Where(value => value != null);
        page.Controls.Add(palette.Label(string.Join("  ·  ", details), 10F, palette.Muted));
        // Each tile names a section and previews at most its first three option labels. Its Open
        // button goes to that section's page.
        if (sections.Count > 0)
        {
            page.Controls.Add(new Panel { Height = 20, Margin = Padding.Empty });
            page.Controls.Add(palette.Label("Make it yours", 14F));
            foreach (string section in sections)
            {
                var sectionOptions = controller.Definition.Options.Where(option => option.Section == section).ToList();
                var tile = new Panel { Height = 84, Margin = new(0, 0, 0, 10), BackColor = palette.Surface, Padding = new(18, 12, 18, 12) };
                // The foreach variable is new on each pass, so every lambda captures its own
                // section name.
                Button open = palette.Button("Open", () => ShowPage("section:" + section), width: 90);
                open.Dock = DockStyle.Right;
                Label title = palette.Label(section, 12F);
                title.Font = LauncherPalette.Font(12F, FontStyle.Bold);
                title.Dock = DockStyle.Top;
                Label detail = palette.Label(string.Join(" · ", sectionOptions.Take(3).Select(option => option.Label)), 10F, palette.Muted);
                detail.AutoSize = false;
                detail.AutoEllipsis = true;
                detail.Dock = DockStyle.Fill;
                var text = new Panel { Dock = DockStyle.Fill, Padding = new(0, 0, 14, 0) };
                text.Controls.Add(detail);
                text.Controls.Add(title);
                tile.Controls.Add(text);
                tile.Controls.Add(open);
                page.Controls.Add(tile);
            }
        }
    }

    /// <summary>
    /// Builds one input row per option in the section. The value comes from the controller snapshot
    /// if it holds one, otherwise from the option's default.
    /// </summary>
    private void BuildOptionsPage(string section)
    {
        Heading(section, "Choose your settings, then Apply when you are ready.");
        foreach (OptionDefinition option in controller.Definition.Options.Where(option => option.Section == section))
        {
            JsonElement value = controller.Snapshot.Values.TryGetValue(option.Id, out JsonElement current) ? current : option.DefaultValue;
            Control input;
            switch (option.Kind)
            {
                case OptionKind.Boolean:
                    // Only JSON true checks the box. false, null or any other value kind leaves it
                    // unchecked.
                    var checkbox = new CheckBox { Text = "Enabled", AutoSize = true, Checked = value.ValueKind == JsonValueKind.True, ForeColor = palette.Text, Height = 34 };
                    // Every input sets its starting value before its change handler is attached,
                    // so building the page never sends an edit back to the controller.
                    checkbox.CheckedChanged += delegate { SetOption(option.Id, JsonSerializer.SerializeToElement(checkbox.Checked)); };
                    input = checkbox;
                    break;
                case OptionKind.Integer:
                    // With no declared bounds the range is the full int range.
                    var number = new NumericUpDown
                    {
                        Minimum = option.Minimum ?? int.MinValue,
                        Maximum = option.Maximum ?? int.MaxValue,
                        BackColor = palette.Surface,
                        ForeColor = palette.Text,
                        BorderStyle = BorderStyle.FixedSingle
                    };
                    // An out-of-range stored value is clamped, e.g. 15 with Maximum 10 shows 10.
                    // GetInt32 throws on a non-integer value, and ShowPage catches that as a page
                    // error.
                    number.Value = Math.Clamp(value.GetInt32(), (int)number.Minimum, (int)number.Maximum);
                    number.ValueChanged += delegate { SetOption(option.Id, JsonSerializer.SerializeToElement((int)number.Value)); };
                    input = number;
                    break;
                case OptionKind.Choice:
                    var choice = new ComboBox();
                    ConfigureChoice(choice);
                    // A Choice option without a choice list fails the page build and shows this
                    // message on the error heading.
                    IReadOnlyList<ChoiceItem> choices = option.Choices ?? throw new InvalidOperationException("This choice has no values: " + option.Label);
                    foreach (ChoiceItem item in choices) choice.Items.Add(new OptionItem(item));
                    (ChoiceItem? selectedItem, int selectedIndex) = choices
                        .Select((item, index) => (Item: item, Index: index))
                        .FirstOrDefault(pair => pair.Item.Value == value.GetString());
                    // The null check turns that no-match case into -1, meaning nothing is
                    // selected, instead of wrongly picking index 0.
                    choice.SelectedIndex = selectedItem == null ? -1 : selectedIndex;
                    choice.SelectedIndexChanged += delegate
                    {
                        // SelectedItem is null when the index is -1, so clearing the selection
                        // sends nothing to the controller.
                        if (choice.SelectedItem is OptionItem selected) SetOption(option.Id, JsonSerializer.SerializeToElement(selected.Choice.Value));
                    };
                    input = choice;
                    break;
                case OptionKind.Text:
                case OptionKind.Path:
                    // GetString returns null for a JSON null, shown as an empty box. TextChanged
                    // below fires on every keystroke, so each character typed becomes an edit.
                    var text = new TextBox { Text = value.GetString() ?? "", BackColor = palette.Surface, ForeColor = palette.Text, BorderStyle = BorderStyle.FixedSingle };
                    text.TextChanged += delegate { SetOption(option.Id, JsonSerializer.SerializeToElement(text.Text)); };
                    input = text;
                    break;
                default:
                    // An unknown kind stops the page build at this option, and ShowPage shows the
                    // error.
                    throw new InvalidOperationException("Unsupported option type: " + option.Kind);
            }
            // VerifyDraftControls uses this name to find the input again with Controls.Find.
            input.Name = "option:" + option.Id;
            input.AccessibleName = option.Label;
            input.AccessibleDescription = option.Help;
            AddOptionRow(option, input);
        }
    }

    /// <summary>
    /// Lays out one option as a panel: bold label and help text in a 60% left column, and the input
    /// in the right column spanning both rows.
    /// </summary>
    private void AddOptionRow(OptionDefinition option, Control input)
    {
        Label name = palette.Label(option.Label, 11F, null);
        name.Font = LauncherPalette.Font(11F, FontStyle.Bold);
        var row = new TableLayoutPanel
        {
            Height = 100,
            ColumnCount = 2,
            RowCount = 2,
            Margin = new(0, 0, 0, 10),
            Padding = new(16, 12, 16, 12),
            BackColor = palette.Surface
        };
        row.ColumnStyles.Add(new(SizeType.Percent, 60F));
        row.ColumnStyles.Add(new(SizeType.Percent, 40F));
        row.RowStyles.Add(new(SizeType.Absolute, 26F));
        row.RowStyles.Add(new(SizeType.Percent, 100F));
        name.Margin = Padding.Empty;
        row.Controls.Add(name, 0, 0);
        Label description = palette.Label(option.Help ?? "", 10F, palette.Muted);
        description.Margin = Padding.Empty;
        row.Controls.Add(description, 0, 1);
        input.Dock = DockStyle.Top;
        input.Margin = new(18, 4, 0, 0);
        row.Controls.Add(input, 1, 0);
        row.SetRowSpan(input, 2);
        // ResizePage sets the row's width, which fires this handler to rewrap the text and resize
        // the row.
        row.SizeChanged += delegate
        {
            const int MinimumColumnWidth = 100;
            const int ColumnGap = 16;
            // Wrap width for the left column, at least 100 px. For example, a client width of 800
            // with 32 px horizontal padding gives 768 × 0.6 = 460, minus the 16 px gap, 444.
            int textColumnWidth = Math.Max(MinimumColumnWidth, (int)((row.ClientSize.Width - row.Padding.Horizontal) * 0.6) - ColumnGap);
            name.MaximumSize = description.MaximumSize = new(textColumnWidth, 0);
            Size measured = TextRenderer.MeasureText(description.Text, description.Font, new(textColumnWidth, int.MaxValue),
                TextFormatFlags.WordBreak);
            // Rows keep at least 100 px and grow with the wrapped help text, e.g. a description
            // measured at 60 px tall gives a 118 px row.
            row.Height = Math.Max(100, measured.Height + 58);
        };
        help.SetToolTip(input, option.Help);
        page.Controls.Add(row);
    }

    /// <summary>
    /// Lists each achievement with a star or circle, its title, its description and its progress
    /// state.
    /// </summary>
    private void BuildAchievementsPage()
    {
        // ReadAchievements runs on every build, so the Refresh button just reopens this page to
        // read fresh data.
        AchievementSnapshot snapshot = controller.ReadAchievements();
        Heading(snapshot.Title, "Your progress in this profile.");
        // A non-zero UnlockedAt counts as earned, the same test each row uses below.
        int earned = snapshot.Entries.Count(entry => entry.UnlockedAt != 0);
        page.Controls.Add(palette.Label($"{earned} of {snapshot.Entries.Count} earned", 12F, palette.Accent));
        Actions().Controls.Add(palette.Button("Refresh progress", () => ShowPage("achievements"), width: 170));
        if (snapshot.Entries.Count == 0)
        {
            page.Controls.Add(palette.Label("No achievements are available for this profile yet.", 11F, palette.Muted));
        }

        foreach (AchievementEntry entry in snapshot.Entries)
        {
            bool unlocked = entry.UnlockedAt != 0;
            var row = new TableLayoutPanel
            {
                Height = 106,
                ColumnCount = 2,
                RowCount = 3,
                BackColor = palette.Surface,
                Margin = new(0, 0, 0, 10),
                Padding = new(15, 12, 15, 12)
            };
            row.ColumnStyles.Add(new(SizeType.Absolute, 43F));
            row.ColumnStyles.Add(new(SizeType.Percent, 100F));
            row.RowStyles.Add(new(SizeType.Absolute, 27F));
            row.RowStyles.Add(new(SizeType.Percent, 100F));
            row.RowStyles.Add(new(SizeType.Absolute, 20F));
            Label mark = palette.Label(unlocked ? "★" : "○", 23F, unlocked ? palette.Accent : palette.Muted);
            mark.Margin = Padding.Empty;
            row.Controls.Add(mark, 0, 0);
            row.SetRowSpan(mark, 3);
            Label title = palette.Label(entry.Title, 12F);
            title.Font = LauncherPalette.Font(12F, FontStyle.Bold);
            title.Margin = Padding.Empty;
            row.Controls.Add(title, 1, 0);
            Label description = palette.Label(entry.Description, 10F, palette.Muted);
            description.Margin = Padding.Empty;
            row.Controls.Add(description, 1, 1);
            // Earned entries show "Earned". Locked entries with a target above 1 show capped
            // progress, e.g. Progress 12 and Target 10 show "10 / 10". Others show "Locked".
            string state = unlocked ? "Earned" :
                entry.Target > 1 ? $"{Math.Min(entry.Progress, entry.Target)} / {entry.Target}" : "Locked";
            Label progress = palette.Label(state, 9F, unlocked ? palette.Success : palette.Muted);
            progress.Margin = Padding.Empty;
            row.Controls.Add(progress, 1, 2);
            row.SizeChanged += delegate
            {
                // Text width leaves room for the mark column, and is at least 100 px, e.g. a 700
                // px row with 30 px padding gives 615.
                int width = Math.Max(100, row.Width - row.Padding.Horizontal - 55);
                title.MaximumSize = description.MaximumSize = new(width, 0);
                Size measured = TextRenderer.MeasureText(description.Text, description.Font, new(width, int.MaxValue),
                    TextFormatFlags.WordBreak);
                // Rows keep at least 106 px and grow when the description wraps onto more lines.
                row.Height = Math.Max(106, measured.Height + 72);
            };
            page.Controls.Add(row);
        }
    }

    private void BuildSetupPage()
    {
        Heading("Game setup", "Prepare the game data for your selected profile.");
        Readiness readiness = controller.GetReadiness();
        page.Controls.Add(palette.Label(readiness.Summary, 12F, readiness.Ready ? palette.Success : palette.Muted));
        Button action = palette.Button("Run setup", () => RunSetupAsync(), primary: true, width: 170);
        // RefreshActions does not update this button, so its state is fixed when the page is
        // built. The page is rebuilt when setup ends or a game exits.
        action.Enabled = setupCancellation == null && runningGames.Count == 0 && !controller.HasChanges;
        Actions().Controls.Add(action);
        if (setupCancellation != null)
        {
            page.Controls.Add(palette.Label("Setup is running. You can cancel below.", 11F, palette.Muted));
        }
    }

    /// <summary>
    /// Runs the controller's setup on the setup page with progress and a Cancel button. The finally
    /// block restores the idle state whether setup succeeds, fails or is cancelled.
    /// </summary>
    private async Task RunSetupAsync()
    {
        // Ignores a second request while setup is already running.
        if (setupCancellation != null) return;
        if (controller.HasChanges)
        {
            Notify("Apply or revert your changes before running setup.", true);
            return;
        }

        // The field is set before ShowPage, so the rebuilt page shows the running note and
        // RefreshActions disables navigation, Apply, Revert and the profile list.
        setupCancellation = new();
        // A local copy lets the Cancel lambda and the finally block use this source even after the
        // field is cleared.
        CancellationTokenSource cancellation = setupCancellation;
        ShowPage("setup");
        // These controls go in after ShowPage's build, so ResizePage runs again to give them the
        // page width.
        Label detail = palette.Label("Starting setup…", 11F);
        var progressBar = new ProgressBar { Height = 14, Style = ProgressBarStyle.Marquee, Margin = new(0, 8, 0, 16) };
        page.Controls.Add(detail);
        page.Controls.Add(progressBar);
        Actions().Controls.Add(palette.Button("Cancel setup", () => cancellation.Cancel(), width: 170));
        ResizePage();
        // Progress<T> created on the UI thread posts callbacks back to that thread, so the handler
        // can update controls. A null Fraction shows a marquee, and e.g. 0.42 shows 42%, with
        // values outside 0 to 1 clamped.
        var progress = new Progress<OperationProgress>(value =>
        {
            Notify(value.Detail);
            // The page may have been rebuilt while setup ran, disposing these controls. The status
            // line is still updated.
            if (detail.IsDisposed) return;
            detail.Text = value.Detail;
            progressBar.Style = value.Fraction == null ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (value.Fraction != null) progressBar.Value = (int)(Math.Clamp(value.Fraction.Value, 0, 1) * 100);
        });
        try
        {
            await controller.SetupAsync(progress, cancellation.Token);
            controller.Reload();
            Notify("Setup complete.");
        }
        catch (OperationCanceledException)
        {
            Notify("Setup cancelled.");
        }
        catch (Exception error)
        {
            Notify(error.Message, true);
        }
        finally
        {
            setupCancellation = null;
            cancellation.Dispose();
            // The rebuild ends in RefreshActions, which enables the controls again. It is skipped
            // if the form was disposed while setup was awaited.
            if (!IsDisposed) ShowPage(currentPage);
        }
    }

    /// <summary>
    /// Adds an auto-sizing, wrapping button panel at the current end of the page and returns it for
    /// the caller to fill.
    /// </summary>
    private FlowLayoutPanel Actions()
    {
        var panel = new FlowLayoutPanel { Height = 60, WrapContents = true, Margin = new(0, 6, 0, 12), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        page.Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// Turns a combo box into an owner-drawn, palette-colored drop-down list that does not accept
    /// typed text.
    /// </summary>
    private void ConfigureChoice(ComboBox choice)
    {
        choice.DropDownStyle = ComboBoxStyle.DropDownList;
        choice.DrawMode = DrawMode.OwnerDrawFixed;
        choice.ItemHeight = 25;
        choice.BackColor = palette.Surface;
        choice.ForeColor = palette.Text;
        choice.FlatStyle = FlatStyle.Flat;
        choice.DrawItem += delegate(object? _, DrawItemEventArgs args)
        {
            using (var background = new SolidBrush(palette.Surface)) args.Graphics.FillRectangle(background, args.Bounds);
            // Index is -1 when the box has no item to draw, and then only the background is
            // painted.
            if (args.Index >= 0)
            {
                // Draws each item's ToString, using the accent color when selected. NoPrefix keeps
                // '&' literal, and EndEllipsis trims long labels.
                TextRenderer.DrawText(args.Graphics, choice.Items[args.Index]!.ToString(), choice.Font,
                    new Rectangle(args.Bounds.X + 6, args.Bounds.Y, args.Bounds.Width - 12, args.Bounds.Height),
                    (args.State & DrawItemState.Selected) == 0 ? palette.Text : palette.Accent,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
            args.DrawFocusRectangle();
        };
    }

    /// <summary>
    /// Points the profile list back at the controller's current profile. First throws if that
    /// profile is not in the list.
    /// </summary>
    private void SynchronizeProfile()
    {
        syncingProfile = true;
        profiles.SelectedIndex = profiles.Items.Cast<ProfileItem>().Select((item, index) => (Item: item, Index: index)).First(pair => pair.Item.Profile.Id == controller.Profile.Id).Index;
        syncingProfile = false;
    }

    /// <summary>
    /// Ignores changes made in code, missing selections and reselecting the current profile.
    /// </summary>
    private void ProfileChanged(object? sender, EventArgs args)
    {
        if (syncingProfile || profiles.SelectedItem is not ProfileItem selection || selection.Profile.Id == controller.Profile.Id) return;
        if (controller.HasChanges)
        {
            // Snaps the list back to the current profile so an unapplied draft is not dropped by
            // switching.
            SynchronizeProfile();
            Notify("Apply or revert your changes before switching profiles.", true);
            return;
        }

        try
        {
            controller.SelectProfile(selection.Profile.Id);
            ShowPage(currentPage);
            Notify("Loaded " + controller.Profile.Title + ".");
        }
        catch (Exception error)
        {
            // On failure the list is snapped back to the profile the controller still holds.
            SynchronizeProfile();
            Notify(error.Message, true);
        }
    }

    /// <summary>
    /// Sends one edit to the controller and updates the status line and the button states. On
    /// failure the input keeps the value it shows.
    /// </summary>
    private void SetOption(string id, JsonElement value)
    {
        try
        {
            controller.SetOption(id, value);
            Notify(controller.HasChanges ? "You have unapplied changes." : "Your settings match the saved profile.");
        }
        catch (Exception error)
        {
            Notify(error.Message, true);
        }
        RefreshActions();
    }

    /// <summary>
    /// Does not rebuild the page, because the inputs already show the applied values.
    /// </summary>
    private void Apply()
    {
        try
        {
            controller.Apply();
            Notify("Settings applied.");
        }
        catch (Exception error)
        {
            Notify(error.Message, true);
        }
        RefreshActions();
    }

    /// <summary>
    /// Reloads the saved settings, then rebuilds the page so the inputs show them.
    /// </summary>
    private void Revert()
    {
        try
        {
            controller.Reload();
            ShowPage(currentPage);
            Notify("Your saved settings are loaded.");
        }
        catch (Exception error)
        {
            Notify(error.Message, true);
        }
        RefreshActions();
    }

    /// <summary>
    /// Refuses to start while there are unapplied changes. While any started game is tracked, Play,
    /// Resume and the profile list stay disabled.
    /// </summary>
    private void Launch(bool resume)
    {
        try
        {
            if (controller.HasChanges)
            {
                Notify("Apply or revert your changes before starting the game.", true);
                return;
            }
            runningGames.Add(ProcessGameRuntime.Start(controller.BuildLaunchPlan(resume)));
            Notify("Game started.");
        }
        catch (Exception error)
        {
            Notify(error.Message, true);
        }
        RefreshActions();
    }

    /// <summary>
    /// Runs on every timer tick. It drops and disposes games that have exited, and the array copy
    /// allows removal from the list inside the loop.
    /// </summary>
    private void RefreshRunningGames()
    {
        bool exited = false;
        foreach (RunningGame running in runningGames.Where(running => running.HasExited).ToArray())
        {
            runningGames.Remove(running);
            running.Dispose();
            exited = true;
        }
        if (exited)
        {
            // Only these pages show data or actions a finished game can change.
            if (currentPage is "play" or "achievements" or "setup") ShowPage(currentPage);
            Notify("Game closed. Your progress is ready to view.");
        }
        RefreshActions();
    }

    /// <summary>
    /// Recomputes which controls are enabled. Because the timer calls it, GetReadiness runs about
    /// twice a second.
    /// </summary>
    private void RefreshActions()
    {
        bool busy = setupCancellation != null;
        apply.Enabled = !busy && controller.HasChanges;
        revert.Enabled = !busy && controller.HasChanges;
        profiles.Enabled = !busy && runningGames.Count == 0;
        foreach (KeyValuePair<string, Button> button in navigationButtons) button.Value.Enabled = !busy;
        try
        {
            Readiness readiness = controller.GetReadiness();
            if (readinessLabel != null)
            {
                readinessLabel.Text = readiness.Summary;
                readinessLabel.ForeColor = readiness.Ready ? palette.Success : palette.Muted;
            }
            // Play and Resume need a ready game, no setup, no unapplied changes and no running
            // game.
            bool canAct = readiness.Ready && !busy && !controller.HasChanges && runningGames.Count == 0;
            if (playButton != null) playButton.Enabled = canAct;
            if (resumeButton != null) resumeButton.Enabled = canAct;
        }
        catch (Exception error)
        {
            // If readiness cannot be worked out, launching is blocked and the error is shown in
            // place of the summary.
            if (playButton != null) playButton.Enabled = false;
            if (resumeButton != null) resumeButton.Enabled = false;
            if (readinessLabel != null)
            {
                readinessLabel.Text = error.Message;
                readinessLabel.ForeColor = palette.Error;
            }
        }
    }

    /// <summary>
    /// The message is also set as the status tooltip, so text cut off by the ellipsis can still be
    /// read in full.
    /// </summary>
    private void Notify(string message, bool error = false)
    {
        status.Text = message;
        status.ForeColor = error ? palette.Error : palette.Muted;
        help.SetToolTip(status, message);
    }

    /// <summary>
    /// Records the failure for RenderSmokeTest and shows it both as a page heading and in the
    /// status line.
    /// </summary>
    private void ShowPageError(Exception error)
    {
        pageError = error;
        Heading("Could not open this page", error.Message);
        Notify(error.Message, true);
    }

    /// <summary>
    /// Fits top-level page children to the page width, at least 300 px, e.g. 900 client, 60 padding
    /// and a 17 px scroll bar give 821. Labels get a maximum width so they wrap, and other controls
    /// get a fixed width.
    /// </summary>
    private void ResizePage()
    {
        int width = Math.Max(300, page.ClientSize.Width - page.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
        foreach (Control control in page.Controls)
        {
            if (control is Label label) label.MaximumSize = new(width, 0);
            else control.Width = width;
        }
    }

    /// <summary>
    /// While setup runs, closing only requests cancellation and keeps the window open. Otherwise
    /// unapplied changes need a Yes before the window closes.
    /// </summary>
    private void HandleClosing(object? sender, FormClosingEventArgs args)
    {
        if (setupCancellation != null)
        {
            setupCancellation.Cancel();
            args.Cancel = true;
            Notify("Cancelling setup. Close the launcher when it has finished.");
        }
        else if (controller.HasChanges && MessageBox.Show(this, "Close without applying your changes?",
            "Unapplied settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            args.Cancel = true;
        }
    }

    /// <summary>
    /// Shows the form, checks draft behavior, then saves a PNG of each navigation page and a
    /// smoke-test.json summary to a directory that must not exist yet. The form is hidden again
    /// even if a step fails.
    /// </summary>
    public IReadOnlyList<string> RenderSmokeTest(string outputDirectory)
    {
        outputDirectory = Path.GetFullPath(outputDirectory);
        if (Directory.Exists(outputDirectory) || File.Exists(outputDirectory))
            throw new IOException("Smoke-test output must be a fresh directory.");
        Directory.CreateDirectory(outputDirectory);
        var output = new List<string>();
        base.Show();
        try
        {
            object draftProof = VerifyDraftControls();
            int index = 0;
            // Files are numbered in the order the keys are visited, e.g. the first key "play" is
            // saved as 00-play.png.
            foreach (string key in navigationButtons.Keys)
            {
                ShowPage(key);
                if (pageError != null) throw new InvalidOperationException("Could not render " + key + ".", pageError);
                PerformLayout();
                // Processes pending layout and paint messages so the bitmap captures the finished
                // page.
                Application.DoEvents();
                using var bitmap = new Bitmap(Width, Height);
                DrawToBitmap(bitmap, new(Point.Empty, Size));
                string surfaceName = Path.Combine(outputDirectory, index++.ToString("00") + "-" + SafeName(key) + ".png");
                bitmap.Save(surfaceName, ImageFormat.Png);
                output.Add(surfaceName);
            }
            File.WriteAllText(Path.Combine(outputDirectory, "smoke-test.json"), JsonSerializer.Serialize(new
            {
                theme = controller.Definition.Id,
                surfaceCount = output.Count,
                surfaces = output,
                width = ClientSize.Width,
                height = ClientSize.Height,
                keyboardUsed = false,
                mouseClicked = false,
                draftProof
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            base.Hide();
        }
        return output;
    }

    /// <summary>
    /// Uses the first boolean option to prove that an edit makes a draft, disables Play, enables
    /// Apply and Revert, survives a profile switch attempt and navigation, leaves the saved
    /// revision alone, and is undone by Revert. It returns an "unavailable" result when no boolean
    /// option exists.
    /// </summary>
    private object VerifyDraftControls()
    {
        OptionDefinition? option = controller.Definition.Options.FirstOrDefault(value => value.Kind == OptionKind.Boolean);
        if (option == null) return new { available = false, reason = "No boolean option was declared." };
        // Starting from a clean profile makes sure the draft checked below comes only from this
        // toggle.
        if (controller.HasChanges) throw new InvalidOperationException("Smoke testing requires a clean saved profile.");
        string selectedProfile = controller.Profile.Id;
        string savedRevision = controller.Snapshot.Revision;
        ShowPage("section:" + option.Section);
        // Single throws unless exactly one checkbox carries the option's name.
        CheckBox control = page.Controls.Find("option:" + option.Id, true).OfType<CheckBox>().Single();
        bool changedValue = !control.Checked;
        control.Checked = changedValue;
        if (!controller.HasChanges) throw new InvalidOperationException("Option edits did not create a draft.");
        ShowPage("play");
        if (playButton == null || playButton.Enabled || !apply.Enabled || !revert.Enabled)
            throw new InvalidOperationException("Unapplied changes did not disable Play or enable Apply/Revert.");
        bool profileSwitchProven = profiles.Items.Count > 1;
        if (profileSwitchProven)
        {
            // Picks the next profile with wrap-around, e.g. index 2 of 3 goes to 0. ProfileChanged
            // is expected to refuse the switch and restore the selection.
            profiles.SelectedIndex = (profiles.SelectedIndex + 1) % profiles.Items.Count;
            if (controller.Profile.Id != selectedProfile ||
                ((ProfileItem?)profiles.SelectedItem)?.Profile.Id != selectedProfile)
                throw new InvalidOperationException("A dirty profile switch discarded a draft.");
        }
        ShowPage("section:" + option.Section);
        // The section page is rebuilt from the controller, so a still-toggled box shows the draft
        // value was kept.
        if (page.Controls.Find("option:" + option.Id, true).OfType<CheckBox>().Single().Checked != changedValue)
            throw new InvalidOperationException("Navigation discarded an unapplied option.");
        if (controller.Snapshot.Revision != savedRevision)
            throw new InvalidOperationException("A draft edit wrote the saved revision.");
        Revert();
        if (controller.HasChanges) throw new InvalidOperationException("Revert did not restore saved options.");
        return new
        {
            available = true,
            playDisabled = true,
            applyAndRevertEnabled = true,
            profileSwitchProven,
            revertRestoredSavedOptions = true
        };
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with '-', e.g. "section:Audio"
    /// becomes "section-Audio".
    /// </summary>
    private static string SafeName(string value) => new(value.Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray());

    /// <summary>
    /// Combo box item whose ToString supplies the text that ConfigureChoice draws.
    /// </summary>
    private sealed record ProfileItem(ProfileDescriptor Profile)
    {
        public override string ToString() => Profile.Title;
    }

    private sealed record OptionItem(ChoiceItem Choice)
    {
        public override string ToString() => Choice.Label;
    }

    /// <summary>
    /// Stops the timer first so no tick runs while the form is being torn down, then cancels any
    /// setup and disposes the tracked games.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            gameTimer.Stop();
            gameTimer.Dispose();
            help.Dispose();
            setupCancellation?.Cancel();
            foreach (RunningGame running in runningGames) running.Dispose();
            runningGames.Clear();
        }
        base.Dispose(disposing);
    }
}
