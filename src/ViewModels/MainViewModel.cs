using CommunityToolkit.Mvvm.ComponentModel;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

public partial class MainViewModel(GameFolder folder, bool headless) : ObservableObject
{
    static readonly string[] Pages = ["settings"];

    public SettingsViewModel Settings { get; } = new(folder, headless);

    [ObservableProperty] int pageIndex;

    public void ShowPage(string name) => PageIndex = Math.Max(0, Array.IndexOf(Pages, name));
}
