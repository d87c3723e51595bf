/*
 * Loads the window's markup and, when the speed box is left, clears the typed custom speed text.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VendettaSettings.Views;

public partial class MainWindow : Window
{
    public MainWindow() => AvaloniaXamlLoader.Load(this);

    void TidySpeed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ((ViewModels.MainViewModel)DataContext!).Settings.TidySpeedText();
}
