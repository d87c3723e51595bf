/*
 * Exposes each setting in the TOML file as a bindable property whose getter reads the table and
 * whose setter writes one key through Write. Write saves the file at once, except when headless,
 * where path is null and changes stay in memory, then signals that all properties changed so
 * summaries refresh together. Match speed combines a preset index with a remembered custom value
 * kept between 0.5 and 1.5.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VendettaSettings.Services;

namespace VendettaSettings.ViewModels;

public record Choice(string Label, long Value)
{
    public override string ToString() => Label;
}

public class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Speeds for list indices 0 and 1; index 2 means Custom.
    /// </summary>
    static readonly double[] Presets = [1.0, 0.9];
    readonly string? path;
    readonly GameSettings file;
    int speedIndex;
    /// <summary>
    /// Last custom speed, restored when Custom is chosen again.
    /// </summary>
    double? custom;
    /// <summary>
    /// Raw text being typed, shown instead of the formatted speed until cleared.
    /// </summary>
    string? typed;

    public SettingsViewModel(GameFolder folder, bool headless)
    {
        (path, file) = (headless ? null : folder.SettingsPath, GameSettings.Load(folder.SettingsPath));
        // A stored speed equal to neither preset exactly, such as 1.25, selects Custom and becomes
        // the remembered custom value.
        if ((speedIndex = Array.IndexOf(Presets, Speed)) < 0)
            (speedIndex, custom) = (2, Speed);
        // Writing borderless here saves the file unless headless.
        if (file.WasFullscreen)
            ModeIndex = 1;  // no exclusive fullscreen
    }

    public string[] Modes { get; } = ["windowed", "borderless"];
    public Choice[] Screens { get; } = [new("Screen 1", 0), new("Screen 2", 1), new("Screen 3", 2)];
    public Choice[] Refreshes { get; } = [new("60 Hz", 60), new("120 Hz", 120), new("144 Hz", 144)];
    public string[] Scales { get; } = ["1×", "2×", "3×", "4×"];
    public string[] Filters { get; } = ["sharp", "smooth", "soft"];
    public string[] Shapes { get; } = ["4:3", "16:9"];
    public string[] MatchSpeeds { get; } = ["Standard", "WWF No Mercy", "Custom"];
    public string Status { get; private set; } = "";

    public int ModeIndex { get => Index(Modes, "mode", "windowed"); set => Write("mode", Modes[value]); }
    public Choice? Screen { get => Pick(Screens, "screen"); set => Write("screen", value!.Value); }
    public Choice? Refresh { get => Pick(Refreshes, "refresh"); set => Write("refresh", value!.Value); }
    /// <summary>
    /// Stored as 1 to 4 and shown as index 0 to 3; a missing value is 3, index 2.
    /// </summary>
    public int ScaleIndex { get => (int)file.Get("scale", 3L) - 1; set => Write("scale", value + 1L); }
    public int FilterIndex { get => Index(Filters, "filter", "smooth"); set => Write("filter", Filters[value]); }
    public int ShapeIndex { get => Index(Shapes, "shape", "4:3"); set => Write("shape", Shapes[value]); }
    public int Volume { get => (int)file.Get("volume", 100L); set => Write("volume", (long)value); }
    public bool Reverb { get => file.Get("reverb", true); set => Write("reverb", value); }
    public bool Multitap { get => file.Get("multitap", false); set => Write("multitap", value); }
    public bool Vibration3 { get => file.Get("vibration3", true); set => Write("vibration3", value); }
    public bool UnlockAll { get => file.Get("unlock_all", false); set => Write("unlock_all", value); }

    public int MatchSpeedIndex
    {
        get => speedIndex;
        // A preset writes its value; Custom writes the remembered speed, or the current speed when
        // none is remembered yet.
        set => Write("match_speed", (speedIndex = value) < 2 ? Presets[value] : custom ??= Speed);
    }

    /// <summary>
    /// Turning Custom off selects Standard at index 0.
    /// </summary>
    public bool CustomSpeed { get => speedIndex == 2; set => MatchSpeedIndex = value ? 2 : 0; }
    public double CustomMatchSpeed { get => Speed; set => SetCustom(value, null); }

    // Typed text stays until the box is left.
    public string CustomSpeedText
    {
        get => typed ?? Speed.ToString("0.00");
        // Unparsable text keeps the current speed but stays as typed, so the box shows it
        // unchanged.
        set => SetCustom(double.TryParse(value, out double speed) ? speed : Speed, value);
    }

    /// <summary>
    /// Clearing typed shows the saved speed with two decimals.
    /// </summary>
    public void TidySpeedText() => SetCustom(Speed, null);

    public string SummaryWindow => $"{Modes[ModeIndex]} on {Screen} at {Refresh}";
    public string SummaryPicture => $"{Scales[ScaleIndex]}, {Filters[FilterIndex]}, {Shapes[ShapeIndex]}";
    public string SummaryPlayers => $"{(Multitap ? 4 : 2)} players, vibration {(Vibration3 ? "on" : "off")} on controller 3";

    double Speed => file.Get("match_speed", 1.0);
    /// <summary>
    /// A stored value not in the list gives -1.
    /// </summary>
    int Index(string[] values, string key, string fallback) => Array.IndexOf(values, file.Get(key, fallback));
    /// <summary>
    /// A value not in the list gives null; a missing key picks the first choice.
    /// </summary>
    Choice? Pick(Choice[] choices, string key) => choices.FirstOrDefault(c => c.Value == file.Get(key, choices[0].Value));

    void SetCustom(double speed, string? text)
    {
        typed = text;
        // For example, 0.734 is saved as 0.73 and 2 as 1.5.
        Write("match_speed", custom = Math.Round(Math.Clamp(speed, 0.5, 1.5), 2));
    }

    void Write(string key, object value)
    {
        file.Set(key, value);
        if (path != null)
        {
            file.Save(path);
            Status = $"Saved {path}";
        }
        // An empty name tells bindings that any property may have changed.
        OnPropertyChanged(string.Empty);
    }
}
