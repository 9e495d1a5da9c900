/*
 * Stores per-file read positions in state.json beside the config, so a restart can resume where
 * reading stopped.
 */
using System.IO;
using System.Text.Json;

namespace EDCompanion.Reader.Journal;

/// <summary>
/// Where to resume in a file: the byte offset to seek to and the count of lines already read.
/// </summary>
public sealed class FileReadPosition
{
    public long ByteOffset { get; set; }
    public int LineCount { get; set; }
}

public sealed class ReaderState
{
    private static string StatePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EDCompanion",
            "state.json");

    public Dictionary<string, FileReadPosition> Files { get; set; } = new();

    public static ReaderState Load()
    {
        if (!File.Exists(StatePath))
        {
            return new ReaderState();
        }

        try
        {
            // A missing, unreadable or corrupt file resets to an empty state, so every file's
            // position falls back to zero.
            return JsonSerializer.Deserialize<ReaderState>(File.ReadAllText(StatePath)) ?? new ReaderState();
        }
        catch
        {
            return new ReaderState();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public FileReadPosition GetPosition(string fileName) =>
        Files.TryGetValue(fileName, out FileReadPosition? position) ? position : new FileReadPosition();

    public void SetPosition(string fileName, FileReadPosition position) => Files[fileName] = position;
}
