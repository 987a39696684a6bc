/*
 * Sets up the Avalonia application in a dark Fluent theme and, under a classic desktop lifetime,
 * opens the main window with the game data directory and the folder holding the running binary.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace HPEngine.Launcher;

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Falls back to the app's base directory when the process path is unknown.
            var installDir = Path.GetDirectoryName(Environment.ProcessPath)
                             ?? AppContext.BaseDirectory;
            var gameDir = DataDir.Game(
                DataDir.Current, Environment.GetEnvironmentVariable,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            desktop.MainWindow = new MainWindow(gameDir, installDir, Program.Version, true);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
