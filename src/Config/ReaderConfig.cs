/*
 * Persists the reader's settings, currently only the API key, as indented JSON in an EDCompanion
 * folder under the user's roaming application data. LoadOrCreate writes a default file on first
 * run, and IsConfigured reports whether a non-blank key is present.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EDCompanion.Reader.Config;

public sealed class ReaderConfig
{
    public string ApiKey { get; set; } = "";

    public static string ConfigPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EDCompanion",
            "config.json");

    // Le reader ne configure que l'auth : l'URL de destination est definie dans le code.
    public static ReaderConfig LoadOrCreate()
    {
        // Creates the folder first, so both the first-run write and later reads have a parent
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        if (!File.Exists(ConfigPath))
        {
            var fresh = new ReaderConfig();
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(fresh, new JsonSerializerOptions { WriteIndented = true }));
            return fresh;
        }

        string content = File.ReadAllText(ConfigPath);
        // A file holding the JSON literal null yields a blank config; malformed JSON throws from
        // here.
        return JsonSerializer.Deserialize<ReaderConfig>(content) ?? new ReaderConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);
}
