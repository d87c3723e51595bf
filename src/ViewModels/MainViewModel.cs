/*
 * Holds the settings and update pages and which one is shown. Unless headless, a set static flag
 * makes construction open the update page and start an update or rebuild.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public MainViewModel(GameFolder folder, bool headless)
    {
        Settings = new(folder, headless);
        Update = new(folder, () => System.Diagnostics.Process.GetProcessesByName("vendetta").Length > 0, () => Environment.Exit(0));
        if (headless || !(UpdateViewModel.OpenOnUpdate || UpdateViewModel.OpenOnRebuild))
            return;
        ShowPage("update");
        // The task is not awaited; Update wins when both flags are set.
        _ = UpdateViewModel.OpenOnUpdate ? Update.Update() : Update.Rebuild();
    }

    public SettingsViewModel Settings { get; }
    public UpdateViewModel Update { get; }

    [ObservableProperty] int pageIndex;

    /// <summary>
    /// Any name other than update selects page 0.
    /// </summary>
    public void ShowPage(string name) => PageIndex = name == "update" ? 1 : 0;
}
