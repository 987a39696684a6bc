/*
 * Builds the Launcher's single window in code and drives it from a few state fields: whether the
 * game is installed, the queued input paths, a running setup process and a running game process.
 * Nearly every action changes those fields and then calls Refresh, which recomputes visibility,
 * texts, the step row, the language list and the mod rows from scratch. Install starts the
 * HP1Setup child, and its output lines come back on the UI thread through Handle. Play starts the
 * engine and writes its output to a log file. A background release check can reveal the update
 * banner, and InstallUpdate downloads and verifies the package, hands it to a helper, and then
 * closes the window.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using HPEngine.Packaging;
using Microsoft.VisualBasic.FileIO;
using Path = System.IO.Path;
using Th = HPEngine.Launcher.Theme;

namespace HPEngine.Launcher;

/// <summary>Avalonia UI for the Launcher.</summary>
public sealed class MainWindow : Window
{
    /// <summary>One client for the release feed and the update downloads.</summary>
    static readonly System.Net.Http.HttpClient Http = new();

    readonly string _game; // where the game's data lives (the Launcher's folder when it sits in the game folder; otherwise gameDir)
    readonly string _appDir; // where the Launcher itself lives -- the update leaf's home
    readonly string _version;
    /// <summary>
    /// True when DataDir.OwnGame decides the Launcher sits in the game folder. It makes Installed
    /// true without a marker file, turns Add and Install into no-ops, and keeps Remove Game
    /// disabled.
    /// </summary>
    readonly bool _own;
    /// <summary>
    /// Paths queued for the next setup run. Add keeps them unique, and the Clear button or the
    /// setup's Done line empties them. A non-empty list keeps the setup panel showing even when the
    /// game is installed.
    /// </summary>
    readonly List<string> _inputs = [];
    List<ModEntry> _mods = [];
    /// <summary>
    /// _setup is the HP1Setup child started by Install. Closing the window kills it if it has not
    /// exited yet.
    /// </summary>
    Process? _setup, _play;
    /// <summary>
    /// The setup step in progress. It is -1 when no run is shown, 0 up to Steps.Length-1 while
    /// running, and Steps.Length after Done, which paints every step as finished.
    /// </summary>
    int _step = -1;
    /// <summary>
    /// Fraction of the current step, shown on a bar whose Maximum is 1. It is reset to 0 whenever a
    /// new step starts.
    /// </summary>
    double _progress;
    /// <summary>
    /// _running covers the setup child from its start until its exit is posted back, and _playing
    /// does the same for the engine child. Most buttons, the language combo and the menu predicates
    /// check both.
    /// </summary>
    bool _running, _playing;
    /// <summary>
    /// _edition is the text after "edition=" in the install marker or from an Edition line.
    /// _warning, _error and _report feed the two banners and the Report button, and a null value
    /// hides each of them.
    /// </summary>
    string? _edition, _warning, _error, _report;
    Release? _newer; // a newer Launcher release found by a check, if any

    /// <summary>
    /// These controls are kept as fields because Refresh, UpdateBanners and RebuildMods rewrite
    /// their text, brushes and visibility after the layout is built.
    /// </summary>
    readonly TextBlock _title, _status, _editionText, _editionDetail, _editionChip, _warningText, _errorText;
    readonly Ellipse _dot;
    readonly Border _chipBox;
    readonly StackPanel _setupPanel, _inputsList, _readyPanel, _modsList;
    readonly Grid _stepsRow;
    readonly Border _stepsCard;
    readonly TextBlock _hintText;
    readonly ProgressBar _bar;
    readonly StackPanel _dropIdle;
    readonly Border _warningBanner, _errorBanner;
    readonly Button _playButton, _install;
    readonly ComboBox _startMap;
    readonly ComboBox _language;
    readonly StackPanel _languageRow;
    /// <summary>
    /// Mirrors the language combo offset by one. Item 0 is "Game default", so _languages[i] sits at
    /// combo index i+1.
    /// </summary>
    List<LanguageChoice> _languages = [];
    /// <summary>
    /// Raised while Refresh refills the language combo, so the SelectionChanged handler does not
    /// write the programmatic selection back to disk.
    /// </summary>
    bool _loadingLanguage;
    /// <summary>
    /// Index 0 is the "Game (normal start)" item, so index k maps to _addedMaps[k-1]. Index 0, -1
    /// or any index past the list gives null, which means a normal start.
    /// </summary>
    string? SelectedMap => _startMap.SelectedIndex <= 0 || _startMap.SelectedIndex > _addedMaps.Count
        ? null : _addedMaps[_startMap.SelectedIndex - 1].Path;
    readonly StackPanel _startMapBox;
    /// <summary>
    /// Name and path pairs from StartMap.Added. RebuildMods fills this only while the Play button
    /// is visible and empties it otherwise.
    /// </summary>
    List<(string Name, string Path)> _addedMaps = [];
    readonly TextBlock _installText;
    // Always present, hidden until a check finds a newer release: it lands later than the rest of the
    // layout, so it must grow into the window rather than displace what is already there.
    readonly Border _updateBanner;
    readonly TextBlock _updateText;
    readonly Button _reportButton, _updateOpen, _updateInstall;
    /// <summary>
    /// Set for the whole of InstallUpdate so that a second click cannot start a parallel download.
    /// </summary>
    bool _updating;
    readonly Rectangle _dropRect;
    readonly TextBlock _versionText;
    readonly StackPanel _modsNotice;
    readonly TextBlock _modsHint, _noMods;

    /// <param name="checkUpdates">Ask the feed for a newer Launcher once the window is up.</param>
    public MainWindow(string gameDir, string appDir, string version, bool checkUpdates)
    {
        // Every control the later methods touch is created first. The readonly fields must be
        // assigned in the constructor, and the build helpers called below place these instances
        // into the layout.
        _title = new() { Name = "Title" };
        _status = new() { Name = "Status", Foreground = new SolidColorBrush(Colors.White, 0.85) };
        _editionText = new() { Name = "EditionText", FontSize = 14, FontWeight = FontWeight.Medium };
        _editionDetail = new() { Name = "EditionDetail", FontSize = 12, Foreground = Th.Dim, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _editionChip = new() { Name = "EditionChip", FontSize = 11, FontWeight = FontWeight.SemiBold };
        _warningText = new() { Name = "WarningText", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _errorText = new() { Name = "ErrorText", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _dot = new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
        _chipBox = new Border { CornerRadius = new CornerRadius(99), Padding = new Thickness(8, 3) };
        _setupPanel = new StackPanel { Name = "SetupPanel", Spacing = 12 };
        _inputsList = new StackPanel { Name = "InputsList", Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        _readyPanel = new StackPanel { Name = "ReadyPanel", Spacing = 12 };
        _modsList = new StackPanel { Name = "ModsList", Spacing = 2 };
        _stepsRow = new Grid();
        _hintText = new TextBlock { Text = "Supported: US 1.53 (exact) · UK 1.1 · Russian EA release. "
            + "Game data is copied from your own copy; nothing of the game is included.", FontSize = 12, Foreground = Th.Dim, TextWrapping = TextWrapping.Wrap };
        _bar = new ProgressBar { Name = "ProgressBar", Maximum = 1, Height = 4, Foreground = Th.Gold,
            Background = new SolidColorBrush(Colors.White, 0.08) };
        _dropIdle = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        _playButton = new Button { Name = "PlayButton" };
        _install = new Button { Name = "InstallButton" };
        _startMap = new ComboBox { Name = "StartMap", MinWidth = 180, MaxWidth = 300,
            MaxDropDownHeight = 320, VerticalAlignment = VerticalAlignment.Center };
        _language = new ComboBox { Name = "GameLanguage", MinWidth = 180, MaxDropDownHeight = 240 };
        _languageRow = new StackPanel { Name = "GameLanguageRow", Orientation = Orientation.Horizontal, Spacing = 12 };
        _startMapBox = new StackPanel { Name = "StartMapBox", Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 12, 0), IsVisible = false };
        _installText = new TextBlock { Text = "Install", MinWidth = 90, TextAlignment = TextAlignment.Center };
        _updateBanner = new Border { Name = "UpdateBanner", IsVisible = false, Padding = new Thickness(20, 0), Height = 44,
            Background = new SolidColorBrush(Th.GoldC, 0.08) };
        _updateText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, FontWeight = FontWeight.Medium };
        _reportButton = new Button { Name = "ReportButton", Content = "Report", IsVisible = false };
        _updateOpen = new Button { Content = "What's new" };
        _updateInstall = new Button { Name = "UpdateButton", Content = "Update" };
        _dropRect = new Rectangle { RadiusX = 14, RadiusY = 14, StrokeThickness = 1.5,
            StrokeDashArray = new AvaloniaList<double> { 4, 3.3 }, Fill = Th.Card };
        _versionText = new TextBlock { Foreground = new SolidColorBrush(Colors.White, 0.7) };
        _modsNotice = new StackPanel { Name = "ModsNotice", Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
        _modsNotice.Children.Add(new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1.2), BorderBrush = Th.Amber, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0), Child = new TextBlock { Text = "i", FontSize = 10, FontWeight = FontWeight.Bold,
                Foreground = Th.Amber, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        // The notice text must stay child 1 of _modsNotice, after the icon, because RebuildMods
        // finds it by that position.
        _modsNotice.Children.Add(new TextBlock { Name = "ModsNoticeText", FontSize = 12, Foreground = Th.Dim,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 470 });
        _modsHint = new TextBlock { Text = "Lower in the list wins", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        _noMods = new TextBlock { Name = "NoMods", Text = "No mods yet. Put a mod's folder into the Mods folder; it shows up here to switch on and off.",
            FontSize = 12, Foreground = Th.Dim, TextWrapping = TextWrapping.Wrap };
        // _game is fixed here. Every later path hangs off it: the install marker, Save, Mods and
        // HPEngineData.
        if (DataDir.OwnGame(appDir, gameDir))
        {
            // The Launcher sits in the game folder: that folder holds the game's data.
            _own = true;
            _game = appDir;
        }
        else
        {
            _game = gameDir;
        }
        _appDir = appDir;
        _version = version;
        Title = "HPEngine Launcher";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Background = Th.Background;
        Foreground = Th.Text;
        FontSize = 13;
        // Registers the "gold", "quiet" and "flat" button classes and the accent resources that
        // the controls built below rely on.
        AddStyles();
        // The edition is read from the install marker here. After this it changes only in Handle
        // and RemoveGame.
        _edition = Edition();
        // A missing icon must not abort the whole UI.
        try { Icon = ShieldIcon.Make(); }
        catch (Exception)
        {
        }

        _title.FontSize = 24;
        _title.FontWeight = FontWeight.Bold;
        _title.Foreground = Brushes.White;
        _title.FontFamily = Th.Serif;
        _versionText.Text = $"HPEngine {version}";
        var header = new Border { Padding = new Thickness(22, 26, 22, 18), Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromRgb(107, 26, 26), 0), new GradientStop(Color.FromRgb(31, 13, 20), 1) },
        }, Child = new StackPanel
        {
            Spacing = 6,
            Children = { _title, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { _versionText, _dot, _status } } },
        } };

        // The buttons are docked before the text: as the last child the text fills only what is left,
        // so it cannot hide them.
        _updateOpen.Classes.Add("quiet");
        // Both update buttons read _newer at click time. CheckForUpdate sets it before it makes
        // the banner visible.
        _updateOpen.Click += (_, _) => { if (_newer is not null) Open(_newer.Page); };
        _updateInstall.Classes.Add("gold");
        _updateInstall.Click += (_, _) => InstallUpdate();
        _updateBanner.Child = new DockPanel { Children = { Dock(_updateInstall, Avalonia.Controls.Dock.Right),
            Dock(_updateOpen, Avalonia.Controls.Dock.Right), _updateText } };
        // The steps card has no title and holds the step row and the progress bar. Refresh shows
        // it only while a setup runs or while a step index is still set from the last run.
        _stepsCard = MakeCard(null, _stepsRow, _bar);
        _reportButton.Classes.Add("quiet");
        _reportButton.Click += (_, _) => { if (_report is not null) Open(_report); };
        // Only the warning banner carries the Report button, which opens whatever target the setup
        // sent on a Report line.
        _warningBanner = MakeBanner(Th.Amber, "!", _warningText, _reportButton);
        _errorBanner = MakeBanner(Th.Red, "×", _errorText);
        BuildSetupPanel();
        BuildReadyPanel();
        // Choosing a language writes it at once: index 0 saves null for the game default, and
        // index i saves _languages[i-1].Code. The guard skips changes made by Refresh while it
        // repopulates the combo, changes while either child process runs, and a cleared selection
        // (-1).
        _language.SelectionChanged += (_, _) =>
        {
            if (_loadingLanguage || _playing || _running || _language.SelectedIndex < 0) return;
            try
            {
                GameLanguage.Save(_game, _language.SelectedIndex == 0 ? null : _languages[_language.SelectedIndex - 1].Code);
                _error = null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                _error = $"Could not change game language: {ex.Message}";
            }
            // Refresh reads the stored choice back through GameLanguage.Selected and redraws the
            // banners, so a failed save shows as an error next to the unchanged selection.
            Refresh();
        };
        _playButton.Classes.Add("gold");
        _install.Classes.Add("gold");
        _playButton.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M0,0 L9,5.5 L0,11 Z"), Fill = Th.OnGold, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Play", MinWidth = 60, TextAlignment = TextAlignment.Left } } };
        _install.Content = _installText;
        _playButton.Click += (_, _) => Play();
        _install.Click += (_, _) => Install();
        // The More… button opens the flyout from BuildMoreMenu, which rechecks the enabled state
        // of its items every time it opens.
        var more = new Button { Name = "MoreButton", Content = "More…", Background = Brushes.Transparent, Foreground = Th.Dim };
        more.Flyout = BuildMoreMenu();
        _startMapBox.Children.Add(new TextBlock { Text = "Start map", FontSize = 12, Foreground = Th.Dim, VerticalAlignment = VerticalAlignment.Center });
        _startMapBox.Children.Add(_startMap);
        // Play and Install share one row, and Refresh makes exactly one of them visible.
        var playRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { _startMapBox, _playButton, _install } };
        var controls = new DockPanel { Margin = new Thickness(0, 6, 0, 0), Children = { Dock(playRow, Avalonia.Controls.Dock.Right), more } };
        var column = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children = { _setupPanel, _readyPanel, _warningBanner, _errorBanner, controls } };
        // The update banner sits hidden between the header and the column. Because the window
        // sizes its height to content, showing the banner later only makes the window taller.
        Content = new StackPanel { Children = { header, _updateBanner, column } };

        // The whole window is the drop zone.
        DragDrop.SetAllowDrop(this, true);
        // Each dropped item that maps to a local path goes through Add, the same route the pickers
        // use. Items without a local path are skipped silently.
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            foreach (var f in e.DataTransfer.TryGetFiles() ?? [])
            {
                if (f.TryGetLocalPath() is { } p) Add(p);
            }
        });
        // If a setup is still running when the window closes, it is killed together with its child
        // processes. Any exception from Kill, such as the process exiting in between, is swallowed
        // so the close continues.
        Closing += (_, _) =>
        {
            if (_setup is { HasExited: false })
                try
                {
                    _setup.Kill(entireProcessTree: true);
                }
                catch
                {
                }
        };
        // First paint of all state. The update check is started but not awaited, so the window
        // appears without waiting for the network.
        Refresh();
        if (checkUpdates) _ = CheckForUpdate(manual: false);
    }

    /// <summary>
    /// Sets the attached Dock property and returns the same control, so it can be placed inline
    /// inside a Children initializer.
    /// </summary>
    static Control Dock(Control c, Dock d) { DockPanel.SetDock(c, d); return c; }

    /// <summary>
    /// A ".zalmera-installed" file in the game folder, or an own game folder, counts as installed.
    /// </summary>
    bool Installed => _own || File.Exists(Path.Combine(_game, ".zalmera-installed"));
    /// <summary>
    /// The setup panel shows while the game is not installed, while a setup runs, or while inputs
    /// are queued for a reinstall. Otherwise the ready panel shows.
    /// </summary>
    bool Setup => !Installed || _running || _inputs.Count > 0;

    /// <summary>The edition recorded by the setup (e.g. "name: exact"), or null when there is none.</summary>
    string? Edition()
    {
        // Reads the marker line by line and returns the rest of the first line that starts with
        // "edition=". For example, "edition=Name: exact" gives "Name: exact". No marker or no such
        // line gives null.
        if (File.Exists(Path.Combine(_game, ".zalmera-installed")))
        {
            var line = File.ReadLines(Path.Combine(_game, ".zalmera-installed")).FirstOrDefault(l => l.StartsWith("edition="));
            if (line is not null) return line["edition=".Length..];
        }

        return null;
    }

    /// <summary>
    /// Engine binaries live in an HPEngine folder next to the Launcher, and ".exe" is appended only
    /// on Windows. On Linux, Exe("HP1Setup") gives &lt;appDir&gt;/HPEngine/HP1Setup.
    /// </summary>
    string Exe(string name) => Path.Combine(_appDir, "HPEngine", OperatingSystem.IsWindows() ? name + ".exe" : name);

    /// <summary>The engine's log: in the data folder for an own game folder, otherwise beside the game folder.</summary>
    string LogFile => _own ? Path.Combine(_game, "HPEngineData", "HPEngine.log") : Path.Combine(Path.GetDirectoryName(_game)!, "HPEngine.log");

    // Button looks by class: the Fluent template paints its ContentPresenter, so each state sets the
    // presenter's brushes.
    void AddStyles()
    {
        // Defines one button class in two layers. A base style on the Button sets size, corners,
        // padding, font and brushes. Per-state styles then set the template's ContentPresenter
        // brushes for the normal, :pointerover, :pressed and :disabled states.
        void Look(string cls, IBrush bg, IBrush hover, IBrush pressed, IBrush fg, IBrush border, double height, double radius, Thickness pad, FontWeight weight, double size)
        {
            Style MakeStateStyle(string? state, IBrush b)
            {
                // Without a state the selector is Button.cls /template/ ContentPresenter. With a
                // state it also requires that pseudo-class, for example Button.gold:pressed.
                var s = new Style(x => state is null
                    ? x.OfType<Button>().Class(cls).Template().OfType<ContentPresenter>()
                    : x.OfType<Button>().Class(cls).Class(state).Template().OfType<ContentPresenter>());
                s.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, b));
                s.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, fg));
                s.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, border));
                return s;
            }

            // The border thickness is 1 unless the border brush is the transparent brush. So
            // "gold" and "flat" buttons draw no border while "quiet" ones do.
            Styles.Add(new Style(x => x.OfType<Button>().Class(cls))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, height),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(radius)),
                    new Setter(TemplatedControl.PaddingProperty, pad),
                    new Setter(TemplatedControl.FontWeightProperty, weight),
                    new Setter(TemplatedControl.FontSizeProperty, size),
                    new Setter(TemplatedControl.BackgroundProperty, bg),
                    new Setter(TemplatedControl.ForegroundProperty, fg),
                    new Setter(TemplatedControl.BorderBrushProperty, border),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(border == Brushes.Transparent ? 0 : 1)),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
            // Each presenter style repeats the class's foreground and border and varies only the
            // background: bg, hover, pressed, and bg again for the disabled state.
            Styles.Add(MakeStateStyle(null, bg));
            Styles.Add(MakeStateStyle(":pointerover", hover));
            Styles.Add(MakeStateStyle(":pressed", pressed));
            // Disabled buttons of the class fade to 0.45 opacity, and the style added next keeps
            // their presenter on the normal background instead of a hover or press shade.
            Styles.Add(new Style(x => x.OfType<Button>().Class(cls).Class(":disabled")) { Setters = { new Setter(OpacityProperty, 0.45) } });
            var disabled = MakeStateStyle(":disabled", bg);
            Styles.Add(disabled);
        }

        // Overrides the resource keys that the toggle switch and progress bar templates look up,
        // so the mod switches and the install bar use the gold accent.
        Resources["ToggleSwitchFillOn"] = Th.Gold;
        Resources["ToggleSwitchFillOnPointerOver"] = Th.GoldHover;
        Resources["ToggleSwitchFillOnPressed"] = Th.GoldDark;
        Resources["ProgressBarForeground"] = Th.Gold;
        // "gold" is the 40-high primary button for Play, Install and Update. "quiet" is the
        // 30-high bordered secondary button. "flat" is the 24-high borderless button used for
        // More/Less and the mod chevrons.
        Look("gold", Th.Gold, Th.GoldHover, Th.GoldDark, Th.OnGold, Brushes.Transparent, 40, 10, new Thickness(22, 0), FontWeight.SemiBold, 15);
        Look("quiet", new SolidColorBrush(Colors.White, 0.07), new SolidColorBrush(Colors.White, 0.11), new SolidColorBrush(Colors.White, 0.14), Th.Text, Th.Stroke, 30, 8, new Thickness(12, 0), FontWeight.Medium, 13);
        Look("flat", Brushes.Transparent, new SolidColorBrush(Colors.White, 0.07), new SolidColorBrush(Colors.White, 0.12), Th.Text, Brushes.Transparent, 24, 6, new Thickness(6, 0), FontWeight.Normal, 13);
    }

    /// <summary>
    /// An optional title becomes a small upper-cased caption. Each content control is then stacked
    /// in the given order inside a rounded, bordered card.
    /// </summary>
    static Border MakeCard(string? title, params Control[] content)
    {
        var stack = new StackPanel { Spacing = 10 };
        if (title is not null) stack.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.8, Foreground = Th.Dim });
        foreach (var c in content) stack.Children.Add(c);
        return new Border { Background = Th.Card, BorderBrush = Th.Stroke, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Child = stack };
    }

    /// <summary>A warning or error banner whose full text is one click away.</summary>
    static Border MakeBanner(IBrush color, string glyph, TextBlock text, Button? extra = null)
    {
        // The brush is cast to SolidColorBrush so its colour can be reused at 0.12 alpha for the
        // banner fill and 0.35 alpha for its border.
        var c = ((SolidColorBrush)color).Color;
        text.Foreground = Th.Text;
        var more = new Button { Content = "More", Foreground = color, FontSize = 12, FontWeight = FontWeight.Medium,
            Background = Brushes.Transparent, Padding = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Top };
        more.Classes.Add("flat");
        more.Foreground = color;
        // The More button switches the message between one trimmed line and full wrapping, and
        // flips its own label between More and Less. It reads the current wrapping each time, so
        // repeated clicks alternate.
        more.Click += delegate
        {
            var wrap = text.TextWrapping == TextWrapping.NoWrap;
            text.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
            text.TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis;
            more.Content = wrap ? "Less" : "More";
        };
        var dot = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = color,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 8, 0),
            Child = new TextBlock { Text = glyph, Foreground = Th.OnGold, FontSize = 12, FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // Columns: the glyph dot, the message taking the spare width, the More toggle, and an
        // optional extra button in the last column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        grid.Children.Add(dot);
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        Grid.SetColumn(more, 2); grid.Children.Add(more);
        if (extra is not null) { extra.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(extra, 3); grid.Children.Add(extra); }
        // Banners start hidden. UpdateBanners shows each one when its text is non-null.
        return new Border
        {
            Background = new SolidColorBrush(c, 0.12), BorderBrush = new SolidColorBrush(c, 0.35), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9), IsVisible = false, Child = grid,
        };
    }

    void BuildSetupPanel()
    {
        var chooseFile = new Button { Name = "ChooseButton", Content = "Add file…" };
        var chooseDir = new Button { Content = "Add folder…" };
        var clear = new Button { Content = "Clear" };
        foreach (var b in new[] { chooseFile, chooseDir, clear }) b.Classes.Add("quiet");
        // Picked files that cannot be mapped to a local path are dropped. The rest are queued
        // through Add, which also redraws.
        chooseFile.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true,
                Title = "Game installer (Setup.exe, data1.hdr) or .zip" });
            foreach (var f in files) if (f.TryGetLocalPath() is { } p) Add(p);
        };
        chooseDir.Click += async (_, _) =>
        {
            var dirs = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = true,
                Title = "Installed game folder or the game CD" });
            foreach (var d in dirs) if (d.TryGetLocalPath() is { } p) Add(p);
        };
        // Clear empties only the queue and redraws. _step and _error are left as they are.
        clear.Click += (_, _) => { _inputs.Clear(); Refresh(); };

        _dropIdle.Children.Add(new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M15,3 L15,18 M9,12 L15,18 L21,12 M4,19 L4,26 L26,26 L26,19"),
            Stroke = Th.Gold, StrokeThickness = 1.5, Width = 30, Height = 30, StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center });
        _dropIdle.Children.Add(new TextBlock { Text = "Drop your copy of the game here", FontSize = 15, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        _dropIdle.Children.Add(new TextBlock { Text = "Installed game folder, CD folder, installer or .zip (mount a disc image first)",
            FontSize = 12, Foreground = Th.Dim, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap });
        var chooseRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { chooseFile, chooseDir, clear } };
        var drop = new Grid { MinHeight = 150 };
        drop.Children.Add(_dropRect);
        drop.Children.Add(new StackPanel { Margin = new Thickness(14), Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
            Children = { _dropIdle, _inputsList, chooseRow } });
        _setupPanel.Children.Add(drop);
        _setupPanel.Children.Add(_stepsCard);
        _setupPanel.Children.Add(_hintText);
        // The seven columns alternate Auto and Star. Columns 0, 2, 4 and 6 hold step labels, and
        // the odd columns are stretchy gaps, which is why Refresh places step i in column i*2.
        for (var i = 0; i < 7; i++) _stepsRow.ColumnDefinitions.Add(new ColumnDefinition(i % 2 == 0 ? GridLength.Auto : GridLength.Star));
    }

    void BuildReadyPanel()
    {
        var saves = new Button { Name = "SavesButton", Content = "Saved Games" };
        var logs = new Button { Name = "LogsButton", Content = "Logs" };
        foreach (var b in new[] { saves, logs }) b.Classes.Add("quiet");
        // Both buttons go through OpenFolder, which creates the folder first, so they also work
        // before any save or log exists.
        saves.Click += (_, _) => OpenFolder(Path.Combine(_game, "Save"));
        logs.Click += (_, _) => OpenFolder(Path.Combine(_game, "HPEngineData", "logs"));
        _chipBox.Child = _editionChip;
        // The reinstall hint is hidden for an own game folder because Add ignores drops there.
        _readyPanel.Children.Add(MakeCard("Game",
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _editionText, _chipBox } },
            _editionDetail,
            _languageRow,
            new DockPanel { Children = { Dock(new TextBlock { Text = "Drop other game files here to reinstall", IsVisible = !_own, FontSize = 11,
                Foreground = Th.Dim, VerticalAlignment = VerticalAlignment.Center }, Avalonia.Controls.Dock.Right),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { saves, logs } } } }));
        var openMods = new Button { Name = "OpenModsButton", Content = "Open Mods Folder" };
        var refresh = new Button { Name = "RefreshMods", Content = "Refresh" };
        foreach (var b in new[] { openMods, refresh }) b.Classes.Add("quiet");
        openMods.Click += (_, _) => OpenFolder(Path.Combine(_game, "Mods"));
        refresh.Click += (_, _) => Refresh();
        _modsHint.Foreground = Th.Dim;
        // The mod list scrolls past 128 pixels. The notice and the "No mods" text are siblings
        // that RebuildMods shows or hides.
        _readyPanel.Children.Add(MakeCard("Mods",
            _noMods,
            new ScrollViewer { MaxHeight = 128, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = _modsList },
            _modsNotice,
            new DockPanel { Children = { Dock(_modsHint, Avalonia.Controls.Dock.Right), new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { openMods, refresh },
            } } }));
        _languageRow.Children.Add(new TextBlock { Text = "Game language", Foreground = Th.Dim, VerticalAlignment = VerticalAlignment.Center });
        _languageRow.Children.Add(_language);
    }

    Avalonia.Controls.Primitives.FlyoutBase BuildMoreMenu()
    {
        // The flyout opens above the More button, aligned to its left edge.
        var fly = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
        // Items given a predicate are collected here and re-evaluated on every Opening, so each
        // item reflects the state at the moment the menu opens. Items without a predicate are
        // always enabled.
        var enabled = new List<(MenuItem Item, Func<bool> Enabled)>();
        void AddItem(string name, string text, Action a, Func<bool>? en = null)
        {
            var it = new MenuItem { Name = name, Header = text };
            it.Click += (_, _) => a();
            if (en is not null) enabled.Add((it, en));
            fly.Items.Add(it);
        }

        // The asynchronous actions below are started from a plain Action and not awaited. Each one
        // shows its own dialog and handles its own outcome.
        AddItem("OpenSaves", "Open Saved Games Folder", () => OpenFolder(Path.Combine(_game, "Save")), () => Installed);
        AddItem("OpenLogs", "Open Logs", () => OpenFolder(Path.Combine(_game, "HPEngineData", "logs")));
        AddItem("ResetSettings", "Reset Settings…", () => ResetSettings(), () => Installed);
        AddItem("ResetPad", "Reset Gamepad Bindings…", () => ResetPad(),
            () => Installed && !_playing && PadReset.Rebound(_game, reset: false) > 0);
        // For an own game folder the item stays in the menu with a label explaining why it is
        // never enabled.
        AddItem("RemoveGame", _own ? "Remove Game: not for your own game folder" : "Remove Game…", () => RemoveGame(), () => !_own && Installed && !_running && !_playing);
        // Add to Steam… is listed only on Linux.
        if (OperatingSystem.IsLinux()) AddItem("AddToSteam", "Add to Steam…", () => AddToSteam(), () => !_running);
        fly.Items.Add(new Separator());
        AddItem("CheckUpdates", "Check for Updates", () => CheckForUpdate(manual: true));
        AddItem("About", "About HPEngine Launcher", () => About());
        fly.Opening += (_, _) => { foreach (var (item, en) in enabled) item.IsEnabled = en(); };
        return fly;
    }

    void Refresh()
    {
        // Status priority: installing beats playing, playing beats not installed, and otherwise
        // the game is ready to play.
        if (_running)
        {
            _status.Text = "Installing…";
            _dot.Fill = Th.Gold;
        }
        else if (_playing)
        {
            _status.Text = "Playing";
            _dot.Fill = Th.Green;
        }
        else if (!Installed)
        {
            _status.Text = "Not installed";
            _dot.Fill = Th.Dim;
        }
        else
        {
            _status.Text = "Ready to play";
            _dot.Fill = Th.Green;
        }

        _title.Text = GameTitle.For(_edition);
        _setupPanel.IsVisible = Setup;
        _readyPanel.IsVisible = !Setup;
        // The badge shows only when there is an edition to rate.
        var parts = (_edition ?? "").Split(": ");
        var data = parts.Length > 1 ? parts[^1] : "";
        _editionText.Text = _edition is null ? (_own ? "Your game folder: " + _game : "Installed")
            : parts.Length > 1 ? string.Join(": ", parts[..^1]) : _edition;
        // "exact" gives a green "verified" chip and "supported" a gold "supported" chip. Any other
        // rating is shown as itself in amber, and an empty one shows "unknown".
        var (c, tier) = data switch { "exact" => (Th.GreenC, "verified"), "supported" => (Th.GoldC, "supported"), _ => (Th.AmberC, data is { Length: > 0 } ? data : "unknown") };
        _chipBox.IsVisible = _edition is not null;
        _editionChip.Text = tier;
        _editionChip.Foreground = new SolidColorBrush(c, 1);
        _chipBox.Background = new SolidColorBrush(c, 0.15);
        UpdateBanners();
        _inputsList.Children.Clear();
        // Each queued path shows its last component, with trailing slashes trimmed so "D:\Game\"
        // shows "Game". When that component is empty, as for a drive root or "/", the full path is
        // shown.
        foreach (var p in _inputs) _inputsList.Children.Add(new TextBlock { Text = Path.GetFileName(p.TrimEnd('/', '\\')) is { Length: > 0 } n ? n : p,
            TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center });
        _dropIdle.IsVisible = _inputs.Count == 0;
        _dropRect.Stroke = new SolidColorBrush(Th.GoldC, 0.35);
        // The steps card stays up after the setup exits as long as _step is not -1. The reached
        // step, or all steps after Done, remains visible until Add or RemoveGame resets _step.
        var running = _running || _step >= 0;
        _stepsCard.IsVisible = running;
        _hintText.IsVisible = !running;
        _stepsRow.Children.Clear();
        // The step row is rebuilt every time. Steps before _step are filled green, the current one
        // gets a gold ring, and later ones a dim ring. After Done, _step equals the step count, so
        // every step is green.
        for (var i = 0; i < SetupProtocol.Steps.Length; i++)
        {
            var done = i < _step;
            var current = i == _step;
            var dot = new Ellipse { Width = 14, Height = 14, StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Center,
                Fill = done ? Th.Green : Brushes.Transparent, Stroke = done ? Th.Green : current ? Th.Gold : Th.Dim };
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children =
            {
                dot, new TextBlock { Text = SetupProtocol.Steps[i].Label, FontSize = 12, Foreground = i <= _step ? Th.Text : Th.Dim },
            } };
            Grid.SetColumn(label, i * 2);
            _stepsRow.Children.Add(label);
        }

        // The bar appears only while running and only from step index 2 on. It shows the fraction
        // from the latest Progress line.
        _bar.IsVisible = _running && _step >= 2;
        _bar.Value = _progress;
        // Ready means installed, no setup running, and nothing queued. Queueing inputs on an
        // installed game swaps Play for "Install Again".
        var ready = Installed && !_running && _inputs.Count == 0;
        _playButton.IsVisible = ready;
        _playButton.IsEnabled = !_playing;
        _install.IsVisible = !ready;
        _installText.Text = Installed ? "Install Again" : "Install";
        // Install needs at least one queued input and neither child process running.
        _install.IsEnabled = _inputs.Count > 0 && !_running && !_playing;
        // The flag stays raised for the whole repopulation, so setting ItemsSource and
        // SelectedIndex triggers no save. The finally block lowers it even when reading fails.
        _loadingLanguage = true;
        try
        {
            _languages = Installed ? GameLanguage.Available(_game) : [];
            var label = EditionLabel.Describe(_edition, _languages);
            // With more than one language, the label from EditionLabel.Describe replaces the name
            // and chip text set above and fills the detail line. With zero or one language the
            // earlier texts stay and the detail line is hidden.
            if (_languages.Count > 1) { _editionText.Text = label.Name; _editionChip.Text = label.Tier; _editionDetail.Text = label.Detail; }
            _editionDetail.IsVisible = _languages.Count > 1;
            // The tooltip appears only for the "different data" tier. Any other tier clears it.
            ToolTip.SetTip(_chipBox, label.Tier == "different data"
                ? "These files differ from the engine family's reference manifest. "
                  + "This alone does not establish that your disc was modified."
                : null);
            var selected = GameLanguage.Selected(_game);
            var items = _languages.Select(l => l.Label).Prepend("Game default").ToList();
            // FindIndex gives -1 for a code that is not available, so the +1 turns it into index
            // 0, "Game default". If a non-empty code was saved but is missing, an extra
            // "Unavailable (code)" item is appended and selected instead, so the combo shows the
            // stored choice.
            var index = _languages.FindIndex(l => l.Code == selected) + 1;
            if (!string.IsNullOrEmpty(selected) && index == 0)
            {
                items.Add("Unavailable (" + selected + ")");
                index = items.Count - 1;
            }
            _language.ItemsSource = items;
            _language.SelectedIndex = index;
            // The row hides when the game is not installed, or when there are no languages and
            // nothing was ever chosen.
            _languageRow.IsVisible = Installed && (_languages.Count > 0 || selected is not null);
            _language.IsEnabled = !_playing && !_running;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure overwrites the current error with this message and redraws only the
            // banners. The mods below still load.
            _error = "Could not read game languages: " + ex.Message;
            UpdateBanners();
        }
        finally { _loadingLanguage = false; }
        // Mods are read from disk again on every Refresh, so changes made outside the Launcher
        // show up after Refresh.
        _mods = Installed ? ModsIni.Load(_game) : [];
        RebuildMods();
    }

    void UpdateBanners()
    {
        _warningText.Text = _warning;
        _warningBanner.IsVisible = _warning is not null;
        _reportButton.IsVisible = _report is not null;
        // A half-extracted self-update must be impossible to miss.
        var error = _error ?? SelfUpdate.IncompleteNotice(_appDir);
        _errorText.Text = error;
        _errorBanner.IsVisible = error is not null;
    }

    /// <summary>A small icon-only button with its pinned height, padding and vertical alignment: the
    /// way the other small icon buttons here look.</summary>
    static Button Chevron(string name, string path, bool on) => new()
    {
        Name = name, IsEnabled = on, Width = 26, Height = 24, Padding = new Thickness(0),
        Content = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(path), Stroke = on ? Th.Text : Th.Dim, StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center },
        Classes = { "flat" }, Opacity = on ? 1 : 0.4,
    };

    /// <summary>Rows: a switch, the title and, when its folder is gone, a note; for an enabled mod,
    /// two icon buttons to raise or lower it.</summary>
    void RebuildMods()
    {
        // The rows are rebuilt from _mods each time. Handlers capture each row's index, so any
        // reorder must go through a rebuild before the next click.
        _modsList.Children.Clear();
        // Notice lines are gathered only for an installed game: first ModsNotice.Lines, then any
        // entries that ModsIni.Misplaced reports, one per line.
        var msgs = Installed ? ModsNotice.Lines(_game, _mods).Concat(ModsIni.Misplaced(_game, _mods)).ToList() : new List<string>();
        _modsNotice.IsVisible = msgs.Count > 0;
        ((TextBlock)_modsNotice.Children[1]).Text = string.Join("\n", msgs);
        _noMods.IsVisible = _mods.Count == 0;
        _modsHint.IsVisible = _mods.Any(m => m.Enabled);
        // The chosen map is remembered by path before the list is rebuilt and reselected by path.
        // If it is gone, FindIndex gives -1 and the +1 falls back to the normal start.
        var chosen = SelectedMap;
        // Maps are listed only while Play is visible, which Refresh set just before calling here.
        // Otherwise the list empties and the start map box hides.
        _addedMaps = _playButton.IsVisible ? StartMap.Added(_game) : [];
        _startMap.ItemsSource = StartMap.Labels(_addedMaps).Prepend("Game (normal start)").ToList();
        _startMap.SelectedIndex = _addedMaps.FindIndex(m => m.Path == chosen) + 1;
        _startMapBox.IsVisible = _addedMaps.Count > 0;
        _startMap.IsEnabled = !_playing;
        // Enabled mods sit ahead of disabled ones, and firstUp is the size of that enabled block:
        // the first disabled index, or the full count when none is disabled. For [A on, B on, C
        // off], firstUp is 2.
        var firstDisabled = _mods.FindIndex(m => !m.Enabled);
        var firstUp = firstDisabled < 0 ? _mods.Count : firstDisabled;
        for (var i = 0; i < _mods.Count; i++)
        {
            var m = _mods[i];
            // All closures share a single for-loop variable, so each row's handlers capture this
            // per-iteration copy instead.
            var idx = i;
            var sw = new ToggleSwitch { Name = "Mod_" + m.Name, IsChecked = m.Enabled, OnContent = null, OffContent = null,
                IsEnabled = !_playing, VerticalAlignment = VerticalAlignment.Center };
            sw.IsCheckedChanged += delegate
            {
                var on = sw.IsChecked ?? false;
                // Returns when the switch already matches the mod, so a change that does not flip
                // the state writes nothing.
                if (on == m.Enabled) return;
                _mods.RemoveAt(idx);
                // The mod is removed and reinserted just after the mods that are still enabled.
                // Switching on appends it to the end of the enabled block, and switching off makes
                // it first among the disabled. For [A on, B on, C off], turning A off gives [B on,
                // A off, C off].
                _mods.Insert(_mods.Count(x => x.Enabled), m with { Enabled = on });
                SaveMods();
            };
            // Up is offered from the second row on, and down only up to the last enabled mod, so a
            // move never crosses into the disabled block. With firstUp 2, row 0 can go down and
            // row 1 can go up. Both buttons are off while the game runs.
            var up = Chevron("Up_" + m.Name, "M3,8 L7,4 L11,8", m.Enabled && i > 0 && !_playing);
            var down = Chevron("Down_" + m.Name, "M3,4 L7,8 L11,4", m.Enabled && i < firstUp - 1 && !_playing);
            // Each chevron swaps the mod with its neighbour and saves. SaveMods then reloads the
            // list and rebuilds the rows with fresh indices.
            up.Click += (_, _) => { (_mods[idx - 1], _mods[idx]) = (_mods[idx], _mods[idx - 1]); SaveMods(); };
            down.Click += (_, _) => { (_mods[idx + 1], _mods[idx]) = (_mods[idx], _mods[idx + 1]); SaveMods(); };
            var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
                Children = { new TextBlock { Text = m.Name, Foreground = m.Enabled ? Th.Text : Th.Dim, TextTrimming = TextTrimming.CharacterEllipsis } } };
            // A listed mod whose folder is absent still gets a row, marked with an amber note.
            if (!m.Present)
                left.Children.Add(new TextBlock { Text = "folder missing", FontSize = 11, Foreground = Th.Amber, VerticalAlignment = VerticalAlignment.Center });
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            grid.Children.Add(sw); Grid.SetColumn(left, 1); grid.Children.Add(left);
            // Disabled rows get no chevrons, so their columns 2 and 3 stay empty.
            if (m.Enabled)
            {
                Grid.SetColumn(up, 2);
                grid.Children.Add(up);
                Grid.SetColumn(down, 3);
                grid.Children.Add(down);
            }

            // Enabled rows get a faint background, and disabled rows stay transparent.
            _modsList.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3),
                Background = new SolidColorBrush(Colors.White, m.Enabled ? 0.04 : 0),
                Child = grid,
            });
        }
    }

    void SaveMods()
    {
        try
        {
            // The current in-memory order and switches are written as they are. Any failure
            // becomes the error banner text instead of propagating.
            ModsIni.Save(_game, _mods);
            _error = null;
        }
        catch (Exception ex)
        {
            _error = "Could not save Mods.ini: " + ex.Message;
        }

        // When installed, the list is read back from Mods.ini so the rows show what was actually
        // stored. Otherwise the in-memory list is kept.
        _mods = Installed ? ModsIni.Load(_game) : _mods;
        RebuildMods();
        // Only the banners are redrawn rather than a full Refresh, since the save result can only
        // have changed the error.
        Refresh2();
    }

    void Refresh2() => UpdateBanners(); // the error may have appeared or disappeared

    void Add(string path)
    {
        // An own game folder never takes inputs.
        if (_own) return; // already installed; nothing to add
        // Duplicates are ignored by exact string comparison. Every add also clears the error and
        // the previous run's step display.
        if (!_inputs.Contains(path)) _inputs.Add(path);
        _error = null;
        _step = -1;
        Refresh();
    }

    void Install()
    {
        // Ignored for an own folder, with nothing queued, or while either child process runs.
        if (_own || _inputs.Count == 0 || _running || _playing) return;
        // A missing setup binary becomes an error banner showing the full path that was looked
        // for.
        if (!File.Exists(Exe("HP1Setup")))
        {
            _error = $"HP1Setup was not found (the HPEngine folder must stay next to the Launcher) ({Exe("HP1Setup")}).";
            Refresh();
            return;
        }

        // The run state is reset before the start so that stale warnings, reports and progress
        // from an earlier run do not show.
        _running = true;
        _error = null;
        _warning = null;
        _report = null;
        _step = 0;
        _progress = 0;
        // All three standard streams are redirected and no console window is created. Standard
        // input is closed right after the start, which gives the setup end of input.
        var psi = new ProcessStartInfo(Exe("HP1Setup")) { RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true, CreateNoWindow = true, UseShellExecute = false };
        // The arguments are "--dest", the game folder, then each queued path in the order it was
        // added.
        psi.ArgumentList.Add("--dest");
        psi.ArgumentList.Add(_game);
        foreach (var p in _inputs) psi.ArgumentList.Add(p);
        // Collects the raw Malformed lines so that an abnormal exit can quote the last few of
        // them.
        List<string> odd = [];
        try
        {
            _setup = Process.Start(psi)!;
            _setup.StandardInput.Close();
            // Lines from both streams go through Feed, which posts them to the UI thread because
            // Handle changes fields and controls. A null line marks the end of a stream and is
            // dropped.
            _setup.OutputDataReceived += (_, e) => Feed(e.Data);
            _setup.ErrorDataReceived += (_, e) => Feed(e.Data);
            _setup.BeginOutputReadLine();
            _setup.BeginErrorReadLine();
            void Feed(string? l)
            {
                Dispatcher.UIThread.Post(() => { if (l is not null) Handle(l, odd); });
            }

            // The waiter captures this local copy, so it reads the exit code of the process it was
            // started for.
            var setup = _setup;
            _ = Task.Run(async () =>
            {
                await setup.WaitForExitAsync();
                Dispatcher.UIThread.Post(() =>
                {
                    _running = false;
                    // A nonzero exit sets an error only if the setup has not reported one itself.
                    // Up to the last three unparsed lines are appended, joined by " | ".
                    if (setup.ExitCode != 0 && _error is null)
                    {
                        _error = $"The setup stopped unexpectedly (code {setup.ExitCode})."
                            + (odd.Count > 0 ? $" Its output: {string.Join(" | ", odd.TakeLast(3))}" : "");
                    }

                    Refresh();
                });
            });
        }
        catch (Exception ex)
        {
            // If the process fails to start, its message becomes the error and _running drops.
            // _step stays at 0, so the steps card remains visible.
            _error = ex.Message;
            _running = false;
        }

        // This immediate redraw shows "Installing…" and the first step before any output arrives.
        Refresh();
    }

    public void Handle(string line, List<string> odd)
    {
        // Each line is parsed by SetupProtocol.Parse and dispatched on its kind. The window is
        // redrawn after every line.
        var l = SetupProtocol.Parse(line);
        switch (l.Kind)
        {
            case SetupKind.Step: _step = l.Index; _progress = 0; break;
            case SetupKind.Progress: _progress = l.Progress; break;
            // An error also rereads the edition from the marker, so the title and chip match
            // whatever is on disk after the failure.
            case SetupKind.Error: _error = l.Text; _edition = Edition(); break;
            case SetupKind.Warning: _warning = l.Text; break;
            case SetupKind.Report: _report = l.Text; break;
            case SetupKind.Edition: _edition = l.Text; break;
            case SetupKind.Done:
                // Done marks every step finished, empties the queue so the ready panel can return,
                // and reloads the edition from the marker.
                _step = SetupProtocol.Steps.Length; _inputs.Clear(); _edition = Edition();
                break;
            case SetupKind.Malformed:
                // An unparsed line is kept for the exit message and also shown at once as a
                // warning, together with the parser's reason.
                odd.Add(l.Raw);
                _warning = $"Unexpected output from the setup ({l.Text}): {l.Raw}";
                break;
        }

        Refresh();
    }

    void Play()
    {
        if (_playing) return;
        // Mods.ini is re-read right here, at the moment of play.
        if (Installed)
        {
            // Mods.ini is reread just before the launch so that edits made outside the Launcher
            // are honoured, and the rows are redrawn to match.
            _mods = ModsIni.Load(_game);
            RebuildMods();
        }

        // ModsIni.Missing returns a message when a listed folder is gone. The launch is then
        // refused and the message is shown.
        if (ModsIni.Missing(_mods) is { } miss) // a listed folder that no longer exists
        {
            _error = miss;
            Refresh();
            return;
        }

        if (!File.Exists(Exe("HPEngine")))
        {
            _error = $"HPEngine was not found (the HPEngine folder must stay next to the Launcher) ({Exe("HPEngine")}).";
            Refresh();
            return;
        }

        try
        {
            // LogFile lies either inside HPEngineData or beside the game folder, so its directory
            // is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            // The log is truncated on each start and opened with ReadWrite sharing, so it can be
            // read while the game writes to it. AutoFlush puts each line on disk immediately.
            var log = new StreamWriter(new FileStream(LogFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            var psi = new ProcessStartInfo(Exe("HPEngine")) { WorkingDirectory = _game, RedirectStandardOutput = true,
                RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
            // StartMap.PlayArgs builds the engine arguments from the selected map. A null
            // selection means a normal start.
            foreach (var a in StartMap.PlayArgs(_game, SelectedMap)) psi.ArgumentList.Add(a);
            // Keeps every output line so that a crash message can be built from what the engine
            // printed.
            List<string> said = [];
            var play = Process.Start(psi)!;
            _play = play;
            play.StandardInput.Close();
            // The stdout and stderr events can run on different threads, so both take the lock on
            // the writer before touching it and the shared list.
            play.OutputDataReceived += (_, e) => { lock (log) { if (e.Data is not null) { log.WriteLine(e.Data); said.Add(e.Data); } } };
            play.ErrorDataReceived += (_, e) => { lock (log) { if (e.Data is not null) { log.WriteLine(e.Data); said.Add(e.Data); } } };
            play.BeginOutputReadLine();
            play.BeginErrorReadLine();
            _playing = true;
            _error = null;
            _ = Task.Run(async () =>
            {
                await play.WaitForExitAsync();
                // The writer is disposed under the same lock, so a late output event cannot
                // interleave with closing the file.
                lock (log) log.Dispose();
                Dispatcher.UIThread.Post(() =>
                {
                    _playing = false;
                    if (play.ExitCode != 0)
                    {
                        lock (log)
                        {
                            // A nonzero exit code turns the collected lines and the code into the
                            // error banner through EngineError.Banner. The hint names the menu
                            // path and the log file.
                            _error = EngineError.Banner(said, play.ExitCode, $"More → Open Logs, and {LogFile}.");
                        }
                    }

                    Refresh();
                });
            });
        }
        catch (Exception ex)
        {
            // A failed start leaves _playing false, so Play stays available. The log file may
            // already have been created.
            _error = ex.Message;
        }

        Refresh();
    }

    async Task ResetSettings()
    {
        // After confirmation, each of Default.ini and DefUser.ini that exists is moved into
        // HPEngineData/settings-backup with the local time appended as yyyyMMdd-HHmmss. Two resets
        // within the same second overwrite the same backup name.
        if (!await Confirm("Reset settings?", "Video, sound and control settings go back to the game's defaults. "
            + "Saved games are kept. The old files are moved to HPEngineData/settings-backup.", "Reset", cancel: true)) return;
        var dir = Path.Combine(_game, "HPEngineData");
        foreach (var f in new[] { "Default.ini", "DefUser.ini" })
        {
            var src = Path.Combine(dir, f);
            if (!File.Exists(src)) continue;
            var backup = Path.Combine(dir, "settings-backup");
            Directory.CreateDirectory(backup);
            File.Move(src, Path.Combine(backup, $"{f}.{DateTime.Now:yyyyMMdd-HHmmss}"), overwrite: true);
        }
    }

    async Task ResetPad()
    {
        // After confirmation, PadReset.Rebound is called with reset: true. An IOException becomes
        // the error banner, and other exceptions are not caught here.
        if (!await Confirm("Reset gamepad bindings?", "The gamepad buttons and the left stick go back to their "
            + "default actions. Keyboard and mouse bindings and all other settings are kept.", "Reset", cancel: true)) return;
        try { PadReset.Rebound(_game, reset: true); }
        catch (IOException ex) { _error = ex.Message; Refresh(); }
    }

    async Task RemoveGame()
    {
        // The same conditions as the menu predicate are checked again here, since the state can
        // change after the menu was opened.
        if (_own || !Installed || _running || _playing) return;
        // Tells the user in advance whether the files go to the Recycle Bin or are deleted
        // permanently. The choice made below matches this text.
        var loose = OperatingSystem.IsWindows() ? "It is moved to the Recycle Bin." : "It is deleted permanently (there is no portable trash on Linux).";
        var all = new CheckBox { Name = "AlsoDelete", Content = "Also delete saved games, settings and mods" };
        var dialog = new Window { Title = "Remove game?", Width = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var yes = new Button { Content = "Remove", MinWidth = 80 };
        var no = new Button { Content = "Cancel", MinWidth = 80 };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel { Margin = new Thickness(20), Spacing = 14, Children =
        {
            new TextBlock { Text = $"The installed game copy in {_game} is removed. Saved games, settings and mods are kept. {loose} "
                + "Your own game files are not touched.", TextWrapping = TextWrapping.Wrap },
            all,
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { yes, no } },
        } };
        // Cancel, or closing the dialog by other means, returns false and leaves everything
        // untouched.
        if (!await dialog.ShowDialog<bool>(this)) return;
        try
        {
            // The checkbox value is passed as the second argument. Recycle is passed only on
            // Windows and null elsewhere.
            GameRemoval.Remove(_game, all.IsChecked ?? false, OperatingSystem.IsWindows() ? Recycle : null, null);
            _error = null;
            _warning = null;
            _report = null;
            _step = -1;
            // After a removal the messages, the step display and the edition are cleared, so the
            // window returns to its not-installed look.
            _edition = null;
        }
        catch (Exception ex) { _error = "Could not remove the game: " + ex.Message; }
        Refresh();
    }

    static void Recycle(string path)
    {
        // Sends a folder or a file to the Recycle Bin through the Visual Basic file system
        // helpers, which show a dialog only on errors.
        if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        else FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }

    async Task AddToSteam()
    {
        // Steam is pointed at the running Launcher's own executable, and the working directory is
        // that executable's folder.
        var exe = Environment.ProcessPath!;
        if (!await Confirm("Add to Steam", "Add HPEngine to your Steam library as a non-Steam game? Steam will start this Launcher "
            + $"({exe}). Close Steam completely first. Steam's shortcut list is saved as a backup copy "
            + "next to it; every Steam account on this computer gets the entry (once).", "Add", cancel: true)) return;
        string message;
        try
        {
            // SteamShortcuts finds the Steam folder under the user profile and adds the entry, and
            // it returns the message shown afterwards. Any exception is turned into that message
            // instead.
            var root = SteamShortcuts.FindRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            message = SteamShortcuts.AddTo(root, "HPEngine", exe, Path.GetDirectoryName(exe)!, SteamShortcuts.SteamRunning);
        }
        catch (Exception ex) { message = "Could not add HPEngine to Steam: " + ex.Message; }
        // The outcome is shown in an information box with OK only.
        await Confirm("Add to Steam", message, "OK", cancel: false);
    }

    /// <summary>
    /// Shows the version, the game title for the recorded edition, and the game data folder, and
    /// notes when that is the Launcher's own folder.
    /// </summary>
    async Task About() => await Confirm("HPEngine Launcher " + _version,
        "HPEngine runs " + GameTitle.For(_edition)
        + " (PC, 2001) from your own copy of the game. No game files are included. "
        + "Game data: " + _game + (_own ? " (your game folder, the one this Launcher is in)" : ""), "OK", cancel: false);

    async Task<bool> Confirm(string title, string text, string ok, bool cancel = true)
    {
        // A small modal dialog owned by this window. The ok button returns true and Cancel returns
        // false. Closing it another way gives false, the default for bool.
        var dialog = new Window { Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var yes = new Button { Content = ok, MinWidth = 80 };
        // With cancel set to false, Cancel is hidden, which turns the dialog into a plain message
        // box.
        var no = new Button { Content = "Cancel", MinWidth = 80, IsVisible = cancel };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel { Margin = new Thickness(20), Spacing = 14, Children =
        {
            new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { yes, no } },
        } };
        return await dialog.ShowDialog<bool>(this);
    }

    static void Open(string target)
    {
        try
        {
            // Windows opens targets through shell execute. macOS uses "open" and other systems
            // "xdg-open", with the target passed as a single argument. A failure to start is
            // swallowed.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { target }, UseShellExecute = false });
        }
        catch (Exception)
        {
        }
    }

    void OpenFolder(string dir)
    {
        // The folder is created first, so opening never fails because it does not exist yet.
        Directory.CreateDirectory(dir);
        Open(dir);
    }

    /// <summary>Downloads the Launcher leaf, verifies it through the embedded key and hands its
    /// content off to the helper.</summary>
    async Task InstallUpdate()
    {
        // Nothing happens unless a found release has both an archive URL and a signature URL, no
        // earlier self-update is half done, and nothing else is running.
        if (_newer?.Archive is null || _newer.Sig is null || SelfUpdate.IncompleteNotice(_appDir) is not null
            || _updating || _running || _playing) return;
        _updating = true;
        _updateInstall.IsEnabled = false;
        _updateText.Text = "Downloading Launcher " + _newer.Version + "…";
        _error = null;
        UpdateBanners();
        // Unique on purpose: two downloads must not share a directory and trample each other.
        var tmp = Path.Combine(Path.GetTempPath(), "hpengine-download-" + Guid.NewGuid().ToString("N"));
        // The staging directory is inside the Launcher directory (the helper does the swap once this
        // process has closed). After a successful handoff the cleanup below must never delete it
        // under the running helper.
        var stage = Path.Combine(_appDir, ".hpengine-update");
        // Stays false until the helper has been started. The finally block uses it to decide
        // whether the staging folder may be deleted.
        var handedOver = false;
        try
        {
            Directory.CreateDirectory(tmp);
            // The signature is fetched before the package, so a missing signature fails before the
            // large download starts.
            byte[] sig = await Http.GetByteArrayAsync(_newer.Sig);
            // The package's file name is the last segment of the archive URL's path, saved inside
            // the unique temporary folder.
            var packageName = Path.GetFileName(new Uri(_newer.Archive).LocalPath);
            var file = Path.Combine(tmp, packageName);
            // The package is streamed straight to disk rather than held in memory. Both streams
            // are disposed before verification reads the file.
            using (var rs = await Http.GetStreamAsync(_newer.Archive))
            using (var fs = File.Create(file)) await rs.CopyToAsync(fs);
            // Verification can take seconds: keep the window responsive instead of blocking Avalonia's dispatcher.
            var why = await Task.Run(() => SelfUpdate.Verify(file, sig, Program.UpdateKey,
                _newer.Version, SelfUpdate.LauncherName, stage));
            // A non-null result from Verify is the reason for rejection. It becomes the error, and
            // the finally block then removes the staging folder.
            if (why is not null)
            {
                _error = why;
                return;
            }

            // The helper is started with the Launcher folder and the staging folder. Only then is
            // handedOver set, so a failed start still cleans the staging folder up.
            SelfUpdate.StartHelper(_appDir, stage);
            handedOver = true;
            // Close only after everything that could still fail has passed: a failed verification
            // must not shut the app.
            Close();
        }
        catch (Exception ex)
        {
            _error = "Could not update: " + ex.Message;
        }
        finally
        {
            // The temporary download folder is always removed. Locked or protected files are left
            // behind quietly.
            try { Directory.Delete(tmp, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // The staging folder is kept only after a successful handoff, because the helper still
            // needs its contents.
            if (!handedOver)
                try { if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // The banner is restored in every case, with the button re-enabled and the
            // availability text shown again.
            _updating = false;
            _updateInstall.IsEnabled = true;
            _updateText.Text = "Launcher " + _newer.Version + " is available";
            UpdateBanners();
        }
    }

    /// <summary>One HTTPS request to the release feed. The automatic check runs once per start; a
    /// manual one also says "up to date" or reports a failure.</summary>
    async Task CheckForUpdate(bool manual)
    {
        string? json = null;
        Release? found = null;
        try
        {
            // The feed address can be overridden by the HPENGINE_RELEASES_URL environment
            // variable. The default request asks for up to thirty releases.
            using var rq = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                System.Environment.GetEnvironmentVariable("HPENGINE_RELEASES_URL") ?? "https://api.github.com/repos/nortetra/hpengine/releases?per_page=30");
            rq.Headers.UserAgent.ParseAdd("HPEngine-Launcher");
            // EnsureSuccessStatusCode throws on a non-success status, so an HTTP error takes the
            // same path as a network failure.
            json = await (await Http.SendAsync(rq)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
            // Updates.Pick compares the feed against the running version and the expected archive
            // name, and returns null when nothing newer fits.
            found = Updates.Pick(json, _version, SelfUpdate.ArchiveName);
        }
        catch (Exception)
        {
            // Any failure, whether network, HTTP status or a throw from Updates.Pick, clears json,
            // so a manual check reports that it could not check instead of "up to date".
            json = null;
        }

        if (found is not null)
        {
            _newer = found;
            _updateText.Text = "Launcher " + found.Version + " is available";
            _updateBanner.IsVisible = true;
            // The Update button appears only when SelfUpdate.Offered approves the release.
            // Otherwise the banner offers just "What's new".
            _updateInstall.IsVisible = SelfUpdate.Offered(found, Program.UpdateKey, _appDir);
        }
        else if (manual)
            await Confirm("Check for Updates", json is null
                ? "Could not check for updates."
                : "HPEngine Launcher " + _version + " is up to date.",
                "OK", cancel: false);
    }
}
