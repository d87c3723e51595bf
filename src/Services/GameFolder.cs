/*
 * Resolves the game's root folder and derives its paths from it: settings file, setup program and
 * game executable. Play and CreateShortcuts first check that the executable exists, returning a
 * message when it does not and null on success. SetupStart prepares the setup program to run in
 * the root with its output captured.
 */
using System.Diagnostics;
using static System.Environment;

namespace VendettaSettings.Services;

public class GameFolder(string root)
{
    const string NotBuilt = "The game is not built yet: run the setup.";

    /// <summary>
    /// A non-empty VENDETTA_ROOT wins; an unset or empty one falls back to the program's own
    /// directory.
    /// </summary>
    public static GameFolder Find() => new(GetEnvironmentVariable("VENDETTA_ROOT") is { Length: > 0 } root ? root : AppContext.BaseDirectory);

    public string Root { get; } = Path.GetFullPath(root);
    public string PathOf(string name) => Path.Combine(Root, name);
    public string SettingsPath => PathOf("settings.toml");
    public string SetupPath => PathOf("setup");
    public string? GameExe => PathOf("vendetta") is var exe && File.Exists(exe) ? exe : null;
    public bool HasGame => GameExe != null;

    public string? Play(out Process? process)
    {
        // Without an executable, process is null and the not-built message is returned; otherwise
        // process holds the started game and the result is null.
        process = HasGame ? Process.Start(new ProcessStartInfo(GameExe!) { WorkingDirectory = Root }) : null;
        return HasGame ? null : NotBuilt;
    }

    public string? CreateShortcuts(bool desktop, string menuFolder)
    {
        if (!HasGame)
            return NotBuilt;
        // DoNotVerify returns the desktop path even when the folder is absent, and CreateDirectory
        // then makes it.
        string[] folders = desktop ? [menuFolder, GetFolderPath(SpecialFolder.DesktopDirectory, SpecialFolderOption.DoNotVerify)] : [menuFolder];
        foreach (string folder in folders)
        {
            Directory.CreateDirectory(folder);
            // An existing shortcut of the same name is overwritten.
            File.WriteAllText(Path.Combine(folder, "vendetta.desktop"),
                $"[Desktop Entry]\nType=Application\nName=Vendetta\nExec=\"{GameExe}\"\nPath={Root}\n");
        }
        return null;
    }

    public ProcessStartInfo SetupStart(string? rom) =>
        new(SetupPath, rom is null ? [] : [rom]) { WorkingDirectory = Root, RedirectStandardOutput = true };
}
