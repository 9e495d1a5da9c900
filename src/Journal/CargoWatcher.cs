/*
 * Turns the cargo snapshot file into CargoEnvelope callbacks. A LastWrite watcher and a 2-second
 * poll timer both call ReadIfChanged. That method reads the whole file under a lock, drops text
 * that is blank or identical to the previous read, parses it as JSON, and passes the root with a
 * UTC capture time to the callback. Nothing is read until Start runs, and Dispose stops both
 * triggers.
 */
using EDCompanion.Reader.Ingest;

namespace EDCompanion.Reader.Journal;

/// <summary>
/// Surveille Cargo.json, écrit par le jeu. Le contenu complet de la soute est envoyé
/// à chaque changement.
/// Même mécanique que MarketWatcher.
/// </summary>
public sealed class CargoWatcher : IDisposable
{
    private readonly string _directory;
    private readonly Action<CargoEnvelope> _onCargo;

    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Holds the last non-blank text read. It starts null, so the first non-blank read is always
    /// sent, and whole-text comparison means identical rewrites raise no callback.
    /// </summary>
    private string? _lastContent;
    private readonly object _lock = new();

    public CargoWatcher(string directory, Action<CargoEnvelope> onCargo)
    {
        _directory = directory;
        _onCargo = onCargo;
    }

    public void Start()
    {
        Directory.CreateDirectory(_directory);

        _watcher = new FileSystemWatcher(_directory, "Cargo.json")
        {
            NotifyFilter = NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += (_, _) => ReadIfChanged();
        _watcher.Created += (_, _) => ReadIfChanged();

        // The timer catches writes the watcher misses. Its first tick comes after 2000 ms and then
        // every 2000 ms, on a pool thread.
        _pollTimer = new System.Threading.Timer(_ => ReadIfChanged(), null, dueTime: 2000, period: 2000);
    }

    private void ReadIfChanged()
    {
        // Watcher events and timer ticks arrive on different threads, so the lock runs the
        // compare, store and callback one call at a time.
        lock (_lock)
        {
            var path = Path.Combine(_directory, "Cargo.json");
            if (!File.Exists(path))
            {
                return;
            }

            string content;
            try
            {
                // FileShare.ReadWrite lets the read succeed while the game still has the file open
                // for writing. An IOException just waits for the next trigger.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                content = reader.ReadToEnd();
            }
            catch (IOException)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(content) || content == _lastContent)
            {
                return;
            }

            // The text is stored before parsing, so content that fails to parse is not retried
            // until the file changes again.
            _lastContent = content;

            System.Text.Json.JsonElement payload;
            try
            {
                // Clone makes the element independent of its JsonDocument, so it stays usable
                // after this method returns.
                payload = System.Text.Json.JsonDocument.Parse(content).RootElement.Clone();
            }
            catch (System.Text.Json.JsonException)
            {
                return;
            }

            _onCargo(new CargoEnvelope
            {
                CapturedAt = DateTime.UtcNow.ToString("o"),
                Payload = payload,
            });
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _pollTimer?.Dispose();
    }
}
