using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using HPEngine.Launcher;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Launcher.Tests.Headless))]
// The tests set HOME, TMPDIR and HPENGINE_RELEASES_URL for the process, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>The launcher's own App on Avalonia's headless platform, and what the tests share.</summary>
public sealed class Headless
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A fresh folder under the temp directory, removed with the test.</summary>
    public sealed class Temp : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("launcher-test-").FullName;
        public string this[string rel] => Path.Combine(Dir, rel);
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }

    public static string Write(string path, string text, bool exe = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (exe && !OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    /// <summary>The files HP1Setup needs to take a folder as a game (their contents are no release's).</summary>
    public static string Game(string dir, string language = "int")
    {
        foreach (var f in new[] { "System/Engine.dll", "System/Render.dll", "System/HPBase.u", "Maps/x.unr", "Textures/t.utx" }) Write(Path.Combine(dir, f), f);
        Write(Path.Combine(dir, "System/DefUser.ini"), "[Engine.Input]\nJump=Space\n");
        Write(Path.Combine(dir, "System/Default.ini"), $"[Engine.Engine]\nLanguage={language}\n");
        return dir;
    }

    /// <summary>A game as HP1Setup leaves it: the files and its marker.</summary>
    public static string Installed(string dir, string edition = "US 1.53: exact")
    {
        Write(Path.Combine(Game(dir), ".zalmera-installed"), $"data=US153\nedition={edition}\nsetup=1.0.0\n");
        return dir;
    }

    public static MainWindow Open(string game, string appDir)
    {
        var w = new MainWindow(game, appDir, "1.0.0", false);
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return w;
    }

    public static T Find<T>(Window w, string name) where T : Control =>
        w.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    public static string? Text(Window w, string name) => Find<TextBlock>(w, name).Text;

    public static bool Shown(Control c) => c.GetLogicalAncestors().OfType<Control>().Prepend(c).All(x => x.IsVisible);

    /// <summary>The error banner's text, null while the banner is hidden.</summary>
    public static string? Error(Window w) => Shown(Find<TextBlock>(w, "ErrorText")) ? Text(w, "ErrorText") : null;

    public static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>Runs the UI thread's jobs until the condition holds.</summary>
    public static void Until(Func<bool> ok, int seconds = 60)
    {
        var end = Stopwatch.StartNew();
        while (!ok())
        {
            if (end.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not reached");
            Thread.Sleep(20);
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>Opens More… (which sets each item's enabled state) and clicks the item; false when it is disabled.</summary>
    public static bool More(Window w, string item)
    {
        var more = Find<Button>(w, "MoreButton");
        var fly = (MenuFlyout)more.Flyout!;
        fly.ShowAt(more);
        var it = fly.Items.OfType<MenuItem>().First(i => i.Name == item);
        fly.Hide();
        if (!it.IsEnabled) return false;
        Click(it);
        Dispatcher.UIThread.RunJobs();
        return true;
    }

    /// <summary>The dialog the window opened, answered with the button of that text; returns the dialog's text.</summary>
    public static string Answer(Window w, string button, Action<Window>? before = null)
    {
        Until(() => w.OwnedWindows.Count > 0);
        var d = w.OwnedWindows[^1];
        before?.Invoke(d);
        var text = string.Join(" ", d.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        Click(d.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == button));
        Until(() => !w.OwnedWindows.Contains(d));
        return text;
    }

    /// <summary>Drops files or folders on the window as a file manager would.</summary>
    public static void Drop(Window w, params string[] paths)
    {
        var data = new DataTransfer();
        foreach (var p in paths)
        {
            var item = new DataTransferItem();
            item.SetFile((Directory.Exists(p) ? (IStorageItem?)w.StorageProvider.TryGetFolderFromPathAsync(p).Result : w.StorageProvider.TryGetFileFromPathAsync(p).Result)!);
            data.Add(item);
        }
        w.DragDrop(new Point(20, 20), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        w.DragDrop(new Point(20, 20), RawDragEventType.Drop, data, DragDropEffects.Copy);
        Dispatcher.UIThread.RunJobs();
    }
}
