using System;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Skia;

namespace VendettaSettings;

/// <summary>
/// Normally the program opens the settings window. Arguments ask instead for a headless
/// screenshot, for checking how things look without a desktop session, or for self-tests;
/// one of these saves over the settings file you are looking at, which is why it only
/// runs when asked.
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length >= 3 && args[0] == "--shot")
        {
            Shot.Render(args[1], args[2],
                args.Length >= 4 ? int.Parse(args[3]) : 1120,
                args.Length >= 5 ? int.Parse(args[4]) : 700);
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-shortcuts")
        {
            bool desktop = args.Length < 3 || args[2] != "nodesktop";
            // A null result is printed as "made"; any other text is printed as it stands.
            Console.WriteLine(Services.GameFolder.Find().CreateShortcuts(desktop, args[1]) ?? "made");
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest-update")
        {
            // Zero when nothing is newer or an update ran, whether the rebuild passed or was
            // undone; one only when an UpdateException stops it. Other exceptions are not caught.
            Environment.ExitCode = Shot.SelfTestUpdate().GetAwaiter().GetResult();
            return;
        }

        if (args.Length >= 2 && args[0] == "--selftest-progress")
        {
            // Replays recorded progress text into the screen exactly the way the updater
            // sends it, so the wording can be accepted as true without a live rebuild.
            var view = new ViewModels.UpdateViewModel(Services.GameFolder.Find(),
                () => false, () => { });
            foreach (string frame in view.ReplayRebuild(File.ReadLines(args[1])))
                Console.WriteLine(frame);
            return;
        }

        if (args.Length >= 1 && args[0] == "--selftest")
        {
            Shot.SelfTest(args.Length >= 2 && args[1] == "play");
            return;
        }

        // Set before starting, because StartWithClassicDesktopLifetime does not return until the
        // app shuts down.
        ViewModels.UpdateViewModel.OpenOnUpdate = args.Contains("--update");
        ViewModels.UpdateViewModel.OpenOnRebuild = args.Contains("--rebuild");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

internal static class Shot
{
    public static void Render(string page, string path, int width, int height)
    {
        // Drawing stays on and Skia is added so the capture holds real pixels; the headless stub
        // drawing would leave nothing to save.
        AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .UseSkia()
            .WithInterFont()
            .SetupWithoutStarting();

        var model = new ViewModels.MainViewModel(Services.GameFolder.Find(), headless: true);
        model.ShowPage(page);
        var window = new Views.MainWindow { DataContext = model, Width = width, Height = height };
        window.Show();
        // Each round runs queued UI work and then renders, so layout and bindings that queue more
        // work settle before the frame that is kept.
        for (int i = 0; i < 6; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.CaptureRenderedFrame();
        }
        var frame = window.CaptureRenderedFrame();
        frame?.Save(path);
        Console.WriteLine(frame is null ? $"shot {page}: nothing saved" : $"shot {page} -> {path}");
    }

    /// <summary>
    /// Reads the real file, turns things the obvious ways, and writes back. Not a test
    /// of the window; a test that the file format comes out right.
    /// </summary>
    public static void SelfTest(bool play)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VENDETTA_ROOT")))
        {
            // This writes the settings file, and that is the file the game reads.
            Console.WriteLine("--selftest changes and saves settings: set VENDETTA_ROOT to a scratch copy of the folder first");
            return;
        }
        var folder = Services.GameFolder.Find();
        Console.WriteLine($"folder {folder.Root}; game {folder.HasGame}; exe {folder.GameExe ?? "none"}");
        if (play)
        {
            Console.WriteLine("play: " + (folder.Play(out var process) ?? $"started (pid {process?.Id})"));
            return;
        }
        // Read before the model is built, so what the file said can be set against what it says
        // once opened; null when there is no file yet.
        var before = File.Exists(folder.SettingsPath) ? Services.GameSettings.Load(folder.SettingsPath) : null;
        var vm = new ViewModels.MainViewModel(folder, headless: false).Settings;
        Console.WriteLine($"loaded: mode {vm.ModeIndex}, screen {vm.Screen?.Label}, refresh {vm.Refresh?.Label}, scale {vm.ScaleIndex}");
        if (before?.WasFullscreen == true)
            Console.WriteLine("the file said fullscreen; on opening it now says: " +
                (File.ReadLines(folder.SettingsPath).FirstOrDefault(l => l.TrimStart().StartsWith("mode")) ?? "no mode line"));

        vm.ModeIndex = 0; vm.ScaleIndex = 2; vm.FilterIndex = 2;
        vm.Volume = 55; vm.Reverb = false; vm.ShapeIndex = 1; vm.Multitap = false;
        vm.Vibration3 = false; vm.UnlockAll = true;
        // A custom speed has to land on its own entry, not crash the opening,
        // and leaving it for a preset and coming back has to put it again.
        vm.MatchSpeedIndex = 1; vm.CustomSpeed = true;
        Console.WriteLine($"custom from WWF No Mercy: {vm.CustomMatchSpeed} '{vm.CustomSpeedText}'");
        vm.CustomSpeedText = "1.1";
        Console.WriteLine($"typed 1.1: {vm.CustomMatchSpeed} '{vm.CustomSpeedText}'");
        vm.TidySpeedText();
        Console.WriteLine($"box left: {vm.CustomMatchSpeed} '{vm.CustomSpeedText}'");
        vm.CustomSpeedText = "3";
        vm.TidySpeedText();
        Console.WriteLine($"typed 3: {vm.CustomMatchSpeed} '{vm.CustomSpeedText}'");
        vm.CustomMatchSpeed = 0.86249;
        Console.WriteLine($"slider at 0.86249: {vm.CustomMatchSpeed} '{vm.CustomSpeedText}'");
        vm.CustomSpeed = false; vm.CustomSpeed = true;
        Console.WriteLine($"custom off and on again: {vm.CustomMatchSpeed} '{vm.CustomSpeedText}'");

        Console.WriteLine("status: " + vm.Status);
        Console.WriteLine($"summary: {vm.SummaryWindow} | {vm.SummaryPicture} | {vm.SummaryPlayers}");
        Console.WriteLine("--- settings.toml now:");
        Console.Write(File.ReadAllText(folder.SettingsPath));
    }

    /// <summary>
    /// Checks the update feature against whatever the repository's asset really is.
    /// </summary>
    public static async Task<int> SelfTestUpdate()
    {
        var folder = Services.GameFolder.Find();
        Console.WriteLine($"folder {folder.Root}; can update {Services.Updater.CanUpdate(folder)}; this version {Services.Updater.CurrentText}");
        try
        {
            var release = await Services.Updater.CheckAsync();
            Console.WriteLine(release is null ? "no release" :
                $"latest {release.Version} ({release.ZipSize} bytes, sha256 {release.Sha256 ?? "none"})");
            if (release is null || release.Version <= Services.Updater.Current)
                return 0;  // nothing newer

            string zip = Services.Updater.ZipPath(folder);
            await Services.Updater.DownloadAsync(release, zip, (_, _) => { });
            Console.WriteLine("downloaded and checked");
            // The returned flag says whether this program itself was among the files replaced.
            bool replacedThisProgram = Services.Updater.Apply(folder, zip, release, _ => { });
            var journal = Services.Updater.LoadJournal(folder);
            foreach (var e in journal.Entries)
                Console.WriteLine($"  {e.Kind} {e.Path}");
            Console.WriteLine($"in place (journal: {journal.State}); this program replaced: {replacedThisProgram}");

            // The rebuild really has to run: this is the proof that a checked update builds
            // and starts rather than only that its files are in the right places.
            using var proc = System.Diagnostics.Process.Start(folder.SetupStart(null))!;
            // Standard output is read to the end before waiting, so a full pipe cannot leave the
            // rebuild blocked while this waits for it to exit.
            string output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            Console.Write(output);
            if (proc.ExitCode == 0)
            {
                Services.Updater.Finish(folder);
                Console.WriteLine("rebuilt: the update is finished");
            }
            else
            {
                // The rollback needs the journal's entries, so the journal is deleted only after
                // it.
                bool undone = Services.Updater.RollBack(folder, journal);
                Services.Updater.DeleteJournal(folder);
                Console.WriteLine($"the rebuild failed: undone (this program put back: {undone})");
            }
            return 0;
        }
        catch (Services.UpdateException ex)
        {
            Console.WriteLine($"stopped ({ex.Kind}): {ex.Message}");
            return 1;
        }
    }
}
