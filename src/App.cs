/*
 * Starts the desktop app with the Fluent theme and a main window whose view model uses the game
 * folder found at startup.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace VendettaSettings;

public class App : Application
{
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window; other lifetimes get none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new Views.MainWindow { DataContext = new ViewModels.MainViewModel(Services.GameFolder.Find(), false) };
    }
}
