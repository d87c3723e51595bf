using CommunityToolkit.Mvvm.ComponentModel;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

public partial class UpdateViewModel(GameFolder folder, Func<bool> gameRunning, Action quit) : ObservableObject
{
    public static bool OpenOnUpdate, OpenOnRebuild;

    [ObservableProperty] string status = $"This version: {Updater.CurrentText}";
    [ObservableProperty] int progress;

    // The setup prints "NN% step" for its progress; any other line is shown as it stands.
    void Show(string line)
    {
        if (line.IndexOf("% ") is > 0 and var at && int.TryParse(line[..at], out int percent))
            (Progress, Status) = (percent, line[(at + 2)..]);
        else
            Status = line;
    }

    public IEnumerable<string> ReplayRebuild(IEnumerable<string> lines)
    {
        foreach (string line in lines)
        {
            Show(line);
            yield return $"{Progress,3}% {Status}";
        }
    }
}
