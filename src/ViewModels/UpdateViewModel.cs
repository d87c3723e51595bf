/*
 * Drives the update page: Update checks for a newer release, downloads and applies it, then runs
 * Rebuild. Rebuild streams the setup program's output into Status and Progress and, by its exit
 * code, finishes the update or rolls back the applied files. When the rebuild succeeds and the
 * running program was among the unpacked files, a new copy starts and this one quits.
 * MainViewModel reads the static flags to start one of these at launch.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

public partial class UpdateViewModel(GameFolder folder, Func<bool> gameRunning, Action quit) : ObservableObject
{
    public static bool OpenOnUpdate, OpenOnRebuild;

    [ObservableProperty] string status = $"This version: {Updater.CurrentText}";
    [ObservableProperty] int progress;

    public async Task Update()
    {
        try
        {
            // A null release or one not newer than the assembly version ends here.
            if (await Updater.CheckAsync() is not { } release || release.Version <= Updater.Current)
            {
                Status = "This is the newest version.";
                return;
            }
            string zip = Updater.ZipPath(folder);
            // Multiplying before dividing keeps the whole percent, e.g. 512 of 1024 bytes gives
            // 50.
            await Updater.DownloadAsync(release, zip, (done, size) => Progress = (int)(100 * done / size));
            bool replacedThisProgram = Updater.Apply(folder, zip, release, path => Status = path);
            if (await Rebuild() && replacedThisProgram)
            {
                Process.Start(Environment.ProcessPath!);
                quit();
            }
        }
        catch (Exception e) when (e is UpdateException or HttpRequestException)
        {
            Status = e.Message;
        }
    }

    public async Task<bool> Rebuild()
    {
        // Nothing is built or rolled back while the game runs.
        if (gameRunning())
        {
            Status = "Close the game first.";
            return false;
        }
        using var setup = Process.Start(folder.SetupStart(null))!;
        // Output is read to its end before waiting for exit, so a full pipe cannot stall the
        // setup.
        while (await setup.StandardOutput.ReadLineAsync() is { } line)
            Show(line);
        await setup.WaitForExitAsync();
        if (setup.ExitCode == 0)
            Updater.Finish(folder);
        else
        {
            Updater.RollBack(folder, Updater.LoadJournal(folder));
            Updater.DeleteJournal(folder);
            Status = "The rebuild failed: the update is undone.";
        }
        return setup.ExitCode == 0;
    }

    string Show(string line)
    {
        // A line such as 42% Linking sets Progress to 42 and Status to Linking; a line without a
        // number before the first "% " is shown whole.
        if (line.IndexOf("% ") is > 0 and var at && int.TryParse(line[..at], out int percent))
            (Progress, Status) = (percent, line[(at + 2)..]);
        else
            Status = line;
        return $"{Progress,3}% {Status}";
    }

    /// <summary>
    /// Runs recorded lines through the same parsing, returning each as a padded percent and status.
    /// </summary>
    public IEnumerable<string> ReplayRebuild(IEnumerable<string> lines) => lines.Select(Show);
}
