/*
 * Opens the launcher's MainWindow headlessly over a temporary game directory and an app directory.
 * It then drives the window through the Headless helpers, dropping paths, clicking buttons,
 * flipping toggles and combo boxes and answering dialogs, and checks both named controls and the
 * files the window writes. Each test builds its own Temp tree, installed or not, and closes the
 * window at the end. Work that runs in the background, such as installing, playing or resetting,
 * is awaited with Until on a visible result before any assertion. Open takes the game directory
 * first and the app directory second.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Xunit;
using HPEngine.Launcher;
using static Launcher.Tests.Headless;

namespace Launcher.Tests;

/// <summary>The window's own flows, driven headlessly through MainWindow as a user would.</summary>
public class WindowTests
{
    /// <summary>
    /// The test binaries' own folder, used as the app directory by the tests that install.
    /// </summary>
    static readonly string AppDir = AppContext.BaseDirectory;

    [AvaloniaFact]
    public void NoGame_SourcesAddedAndCleared_RefusalShowsBanner()
    {
        using var t = new Temp();
        // With nothing in the game directory, the status reads Not installed and Install stays
        // disabled until a source is added.
        var w = Open(t["game"], AppDir);
        Assert.Equal("Not installed", Text(w, "Status"));
        var install = Find<Button>(w, "InstallButton");
        Assert.False(install.IsEnabled);
        Directory.CreateDirectory(t["a"]);
        // The same folder is dropped twice along with a zip, yet the list shows it once, in
        // first-drop order.
        Drop(w, t["a"], Write(t["b.zip"], ""), t["a"]);
        Assert.Equal(["a", "b.zip"], Find<StackPanel>(w, "InputsList").Children.OfType<TextBlock>().Select(b => b.Text));
        Assert.True(install.IsEnabled);
        // Clear has no name, so it is found by its caption.
        Click(w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Clear"));
        Assert.Empty(Find<StackPanel>(w, "InputsList").Children);
        Drop(w, t["a"]);
        Click(install);
        // Install runs in the background; waiting for both an error and a status other than
        // Installing… keeps the assertions from racing the refusal.
        Until(() => Error(w) is not null && Text(w, "Status") != "Installing…");
        Assert.StartsWith("No Harry Potter game files found", Error(w));
        // A failed install puts the status back to Not installed.
        Assert.Equal("Not installed", Text(w, "Status"));
        w.Close();
    }

    [AvaloniaFact]
    public void Install_RunsHP1Setup_ThenReadyToPlay()
    {
        using var t = new Temp();
        var w = Open(t["game"], AppDir);
        Drop(w, Game(t["copy"]));
        Click(Find<Button>(w, "InstallButton"));
        // The status reads Installing… right after the click, before the background run ends.
        Assert.Equal("Installing…", Text(w, "Status"));
        Until(() => Text(w, "Status") == "Ready to play");
        // The copy finished when both an engine file and a map exist in the game directory.
        Assert.True(File.Exists(t["game/System/Engine.dll"]) && File.Exists(t["game/Maps/x.unr"]));
        Assert.Contains("edition=", File.ReadAllText(t["game/.zalmera-installed"]));
        Assert.Null(Error(w));
        // No release's files: HP1Setup warns that the copy is unverified and offers a report link.
        Assert.True(Shown(Find<TextBlock>(w, "WarningText")) && Shown(Find<Button>(w, "ReportButton")));
        Assert.Equal("unverified", Text(w, "EditionChip"));
        Assert.Equal(1, Find<ProgressBar>(w, "ProgressBar").Value);
        Assert.True(Shown(Find<Button>(w, "PlayButton")));
        w.Close();
    }

    [AvaloniaFact]
    public void Play_EngineMissingGivesBanner_ThenRunsEngineWithStartMapAndMapsItsExit()
    {
        using var t = new Temp();
        var game = Installed(t["game"]);
        // The enabled mod A holds one map, Extra, which the start map list then offers.
        Write(t["game/Mods/A/Maps/Extra.unr"], "map");
        Write(t["game/HPEngineData/Mods.ini"], "[Mods]\nEnabled=A\n");
        var w = Open(game, t["app"]);
        // With no engine in the app directory yet, Play fails at once with a banner and starts
        // nothing.
        Click(Find<Button>(w, "PlayButton"));
        Assert.StartsWith("HPEngine was not found", Error(w));
        // A stand-in engine: says where and how it was started, then fails as HPEngine does for a start map.
        Write(t["app/HPEngine/HPEngine"], "#!/bin/sh\necho \"cwd=$PWD args=$*\"\necho '[Map] Extra: cannot load.' >&2\nexit 6\n", exe: true);
        var map = Find<ComboBox>(w, "StartMap");
        Assert.True(Shown(map));
        // Entry 0 is the normal start and Extra comes from the enabled mod, so index 1 picks
        // Extra.
        Assert.Equal(["Game (normal start)", "Extra"], map.Items.Cast<string>());
        map.SelectedIndex = 1;
        Click(Find<Button>(w, "PlayButton"));
        // Play runs the engine in the background; the wait ends once the status has left Playing
        // and an error shows.
        Until(() => Text(w, "Status") != "Playing" && Error(w) is not null);
        // The banner carries the exit code and the line the engine wrote to stderr.
        Assert.StartsWith("The game stopped with an error (code 6): [Map] Extra: cannot load. See the log:", Error(w));
        // The engine's stdout lands in HPEngine.log at the temp root, and shows it ran in the game
        // folder with --root, the launcher flag and --map for the chosen entry.
        Assert.Contains($"cwd={game} args=--root {game} --launched-by-launcher --map Extra", File.ReadAllText(t["HPEngine.log"]));
        w.Close();
    }

    [AvaloniaFact]
    public void Mods_EnableReorderDisable_MissingModRefusesPlay()
    {
        using var t = new Temp();
        var game = Installed(t["game"]);
        Write(t["game/Mods/A/System/a.u"], "a");
        Write(t["game/Mods/B/System/b.u"], "b");
        // Two mods exist, but Mods.ini enables only B.
        var ini = Write(t["game/HPEngineData/Mods.ini"], "[Mods]\nEnabled=B\n");
        // Slot 1 was saved with B alone (the engine's BinaryWriter header, version 5).
        Directory.CreateDirectory(t["game/Save"]);
        using (var bw = new BinaryWriter(File.Create(t["game/Save/save0.hp1sav"])))
        { bw.Write("HP1SAV"); bw.Write(5); bw.Write(1); bw.Write("B"); }
        var w = Open(game, t["app"]);
        // No notice shows while the enabled mods match the save's.
        Assert.False(Shown(Find<StackPanel>(w, "ModsNotice")));
        // Turning A on rewrites Mods.ini at once, appending A after B, and the save's mod list no
        // longer matches.
        Find<ToggleSwitch>(w, "Mod_A").IsChecked = true;
        Assert.Equal("[Mods]\nEnabled=B\nEnabled=A\n", File.ReadAllText(ini));
        Assert.StartsWith("Slot 1 was saved with other mods", Text(w, "ModsNoticeText"));
        // Up_A moves A above B in the file.
        Click(Find<Button>(w, "Up_A"));
        Assert.Equal("[Mods]\nEnabled=A\nEnabled=B\n", File.ReadAllText(ini));
        // Turning B off removes its line.
        Find<ToggleSwitch>(w, "Mod_B").IsChecked = false;
        Assert.Equal("[Mods]\nEnabled=A\n", File.ReadAllText(ini));
        // A mod named in Mods.ini whose folder is absent makes Play refuse with a banner, and the
        // mods list marks it folder missing.
        File.AppendAllText(ini, "Enabled=Gone\n");
        Click(Find<Button>(w, "PlayButton"));
        Assert.StartsWith("The mod Gone is on, but its folder is gone.", Error(w));
        Assert.Contains(Find<StackPanel>(w, "ModsList").GetLogicalDescendants().OfType<TextBlock>(), b => b.Text == "folder missing");
        w.Close();
    }

    [AvaloniaFact]
    public void GameLanguage_ChoiceIsWrittenToHPEngineDataDefaultIni()
    {
        using var t = new Temp();
        var game = Installed(t["game"]);
        // A Default.ini under System/1 with Language=fra is what adds French to the language list.
        Write(t["game/System/1/Default.ini"], "[Engine.Engine]\nLanguage=fra\n");
        // A UTF-16 settings file keeps a setting beyond Latin-1.
        Directory.CreateDirectory(t["game/HPEngineData"]);
        // Encoding.Unicode writes UTF-16 with a byte order mark.
        File.WriteAllText(t["game/HPEngineData/Default.ini"], "[Engine.Player]\nName=Гарри\n", System.Text.Encoding.Unicode);
        var w = Open(game, t["app"]);
        var combo = Find<ComboBox>(w, "GameLanguage");
        Assert.Equal(["Game default", "English", "French"], combo.Items.Cast<string>());
        // Picking French writes three settings into HPEngineData/Default.ini: DataLanguage under
        // [HPEngine], the engine's Language and CurLanguageName, and the Cyrillic name survives
        // the rewrite.
        combo.SelectedIndex = 2;
        var ini = File.ReadAllText(t["game/HPEngineData/Default.ini"]);
        Assert.Contains("[HPEngine]\nDataLanguage=fra\n", ini);
        Assert.Contains("[Engine.Engine]\nLanguage=fra\n", ini);
        Assert.Contains("CurLanguageName=FRENCH", ini);
        Assert.Contains("Name=Гарри", ini);
        // Going back to Game default removes every fra setting again.
        Find<ComboBox>(w, "GameLanguage").SelectedIndex = 0;
        Assert.DoesNotContain("fra", File.ReadAllText(t["game/HPEngineData/Default.ini"]));
        w.Close();
    }

    [AvaloniaFact]
    public void More_OpenFolders_ResetGamepadBindings_ResetSettings_About()
    {
        using var t = new Temp();
        var game = Installed(t["game"]);
        // DefUser.ini holds one pad binding, JoyA, and one key binding; Default.ini flags that pad
        // bindings were saved.
        var user = Write(t["game/HPEngineData/DefUser.ini"], "[Engine.Input]\nJoyA=Jump\nJump=Space\n");
        var def = Write(t["game/HPEngineData/Default.ini"], "[HPEngine]\nGamepadBindingsSaved=True\n");
        var w = Open(game, t["app"]);
        Assert.True(More(w, "OpenSaves") && More(w, "OpenLogs"));
        // Opening the saves and logs folders creates them, as the Directory.Exists checks show.
        Assert.True(Directory.Exists(t["game/Save"]) && Directory.Exists(t["game/HPEngineData/logs"]));
        Assert.True(More(w, "ResetPad"));
        Answer(w, "Reset");
        // Resetting pad bindings drops only the Joy line and clears the saved flag, but keeps the
        // section headers.
        Assert.Equal("[Engine.Input]\nJump=Space\n", File.ReadAllText(user));
        Assert.Equal("[HPEngine]\n", File.ReadAllText(def));
        // With no pad bindings left, ResetPad is no longer offered.
        Assert.False(More(w, "ResetPad"));
        Assert.True(More(w, "ResetSettings"));
        Answer(w, "Reset");
        // Resetting settings runs in the background and deletes both inis, and two files end up in
        // settings-backup.
        Until(() => !File.Exists(user) && !File.Exists(def));
        Assert.Equal(2, Directory.GetFiles(t["game/HPEngineData/settings-backup"]).Length);
        Assert.True(More(w, "About"));
        // Answer returns the dialog's text, and About names the game data folder.
        Assert.Contains("Game data: " + game, Answer(w, "OK"));
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void More_RemoveGame_KeepsSavesUnlessAllAndNeverFollowsLinks(bool all)
    {
        using var t = new Temp();
        var game = Installed(t["game"]);
        Write(t["game/Save/save0.hp1sav"], "s");
        Write(t["game/Mods/A/System/a.u"], "a");
        // A symbolic link inside Maps points at a file outside the game, so removal must delete
        // the link and not its target.
        File.CreateSymbolicLink(t["game/Maps/linked.unr"], Write(t["outside.unr"], "mine"));
        var w = Open(game, t["app"]);
        Assert.True(More(w, "RemoveGame"));
        // The dialog's AlsoDelete box decides whether saves and mods go too.
        Answer(w, "Remove", d => Find<CheckBox>(d, "AlsoDelete").IsChecked = all);
        Until(() => Text(w, "Status") == "Not installed");
        // System and the install marker go either way; saves and mods stay only when all is false.
        Assert.False(Directory.Exists(t["game/System"]) || File.Exists(t["game/.zalmera-installed"]));
        Assert.Equal(!all, File.Exists(t["game/Save/save0.hp1sav"]) && File.Exists(t["game/Mods/A/System/a.u"]));
        // The link's target outside the game keeps its content.
        Assert.Equal("mine", File.ReadAllText(t["outside.unr"]));
        w.Close();
    }

    [AvaloniaFact]
    public void More_AddToSteam_AddsTheShortcutToEveryAccountOnce()
    {
        // The Steam tree built here sits under HOME, so the test returns early on other systems.
        if (!OperatingSystem.IsLinux()) return;
        using var t = new Temp();
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points at the temp folder so the launcher sees only the Steam tree built here; the
        // finally block restores it even when an assertion fails.
        Environment.SetEnvironmentVariable("HOME", t.Dir);
        try
        {
            // userdata holds one account folder, 1234, so the message counts one account.
            Directory.CreateDirectory(t[".steam/steam/userdata/1234"]);
            var w = Open(Installed(t["game"]), t["app"]);
            Assert.True(More(w, "AddToSteam"));
            Answer(w, "Add");
            Assert.Contains("Added HPEngine to Steam (1 account)", Answer(w, "OK"));
            // That account's shortcuts.vdf must hold an entry for this process's own path.
            Assert.True(SteamShortcuts.Has(File.ReadAllBytes(t[".steam/steam/userdata/1234/config/shortcuts.vdf"]), Environment.ProcessPath!));
            // A second add finds the existing entry and reports it rather than adding it again.
            More(w, "AddToSteam");
            Answer(w, "Add");
            Assert.Contains("already in your Steam library", Answer(w, "OK"));
            w.Close();
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }
}
