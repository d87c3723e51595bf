/*
 * Checks a release feed, downloads and verifies a zip, then unpacks it over the game folder while
 * recording each file in a journal. Callers go through CheckAsync, DownloadAsync and Apply, then
 * Finish after a successful rebuild or RollBack with the loaded journal after a failed one. Apply
 * and RollBack report whether the journal names the running program, so the caller knows to
 * restart it.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace VendettaSettings.Services;

public class UpdateException(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}

public record Release(Version Version, long ZipSize, string? Sha256, string Url);
public record JournalEntry(string Kind, string Path);
public record Journal(string State, List<JournalEntry> Entries);

public static class Updater
{
    static readonly HttpClient Http = new();

    /// <summary>
    /// Compared with release versions; CurrentText shows its first three parts.
    /// </summary>
    public static Version Current => typeof(Updater).Assembly.GetName().Version!;
    public static string CurrentText => Current.ToString(3);
    public static bool CanUpdate(GameFolder folder) => File.Exists(folder.SetupPath);
    public static string ZipPath(GameFolder folder) => folder.PathOf("update.zip");
    static string JournalPath(GameFolder folder) => folder.PathOf("update-journal.json");
    /// <summary>
    /// Compares joined paths as strings, so an entry must name the executable exactly as
    /// Environment.ProcessPath spells it.
    /// </summary>
    static bool HasThisProgram(GameFolder folder, Journal journal) =>
        journal.Entries.Any(e => folder.PathOf(e.Path) == Environment.ProcessPath);

    /// <summary>
    /// An unset or empty VENDETTA_UPDATE_URL throws before any request; the feed must be JSON
    /// matching Release.
    /// </summary>
    public static Task<Release?> CheckAsync() => Http.GetFromJsonAsync<Release>(
        Environment.GetEnvironmentVariable("VENDETTA_UPDATE_URL") is { Length: > 0 } url ? url
            : throw new UpdateException("Setting", "VENDETTA_UPDATE_URL is not set."));

    public static async Task DownloadAsync(Release release, string zip, Action<long, long> progress)
    {
        byte[] data = await Http.GetByteArrayAsync(release.Url);
        // Progress is reported once, after the whole body is in memory.
        progress(data.Length, release.ZipSize);
        // Both the byte count and the lowercase hex SHA-256 must match; a null Sha256 never equals
        // a computed hash, so such a release throws here.
        if (data.Length != release.ZipSize || Convert.ToHexStringLower(SHA256.HashData(data)) != release.Sha256)
            throw new UpdateException("Checksum", "The download is not the release.");
        await File.WriteAllBytesAsync(zip, data);
    }

    // Each file is journaled before it is touched, so a failed rebuild can be undone.
    public static bool Apply(GameFolder folder, string zip, Release release, Action<string> log)
    {
        var journal = new Journal($"applying {release.Version}", []);
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            string path = folder.PathOf(entry.FullName);
            // The entry is recorded and the journal written before the file is moved or extracted,
            // so RollBack has a record even if this step stops partway.
            journal.Entries.Add(new(File.Exists(path) ? "replaced" : "added", entry.FullName));
            SaveJournal(folder, journal);
            // The previous copy stays beside it with an .old suffix, replacing any earlier .old,
            // so RollBack can move it back and Finish can delete it.
            if (File.Exists(path))
                File.Move(path, path + ".old", true);
            entry.ExtractToFile(path);
            log(entry.FullName);
        }
        // The copy shares the same entry list; only State changes to mark completion.
        SaveJournal(folder, journal with { State = $"applied {release.Version}" });
        return HasThisProgram(folder, journal);
    }

    static void SaveJournal(GameFolder folder, Journal journal) => File.WriteAllText(JournalPath(folder), JsonSerializer.Serialize(journal));

    /// <summary>
    /// With no journal file, an empty journal in state none is returned, so the loops over its
    /// entries do nothing.
    /// </summary>
    public static Journal LoadJournal(GameFolder folder) => File.Exists(JournalPath(folder))
        ? JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath(folder)))! : new("none", []);

    public static void DeleteJournal(GameFolder folder) => File.Delete(JournalPath(folder));

    public static void Finish(GameFolder folder)
    {
        // Added files have no .old copy; File.Delete ignores a missing file.
        foreach (var entry in LoadJournal(folder).Entries)
            File.Delete(folder.PathOf(entry.Path + ".old"));
        DeleteJournal(folder);
        File.Delete(ZipPath(folder));
    }

    public static bool RollBack(GameFolder folder, Journal journal)
    {
        // Undone newest first: replaced files get their .old copy back and added files are
        // deleted.
        foreach (var entry in Enumerable.Reverse(journal.Entries))
        {
            string path = folder.PathOf(entry.Path);
            if (entry.Kind == "replaced")
                File.Move(path + ".old", path, true);
            else
                File.Delete(path);
        }
        return HasThisProgram(folder, journal);
    }
}
