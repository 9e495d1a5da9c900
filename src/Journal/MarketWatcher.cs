/*
 * Turns Market.json into MarketEnvelope callbacks. A LastWrite watcher and a 2-second poll timer
 * both trigger ReadIfChanged. Under a lock, it reads the whole file with shared access, ignores
 * blank or unchanged text, and parses it. It then passes the cloned root with a UTC ISO 8601
 * capture time to the callback. Start must run first, and Dispose stops the watcher and timer.
 */
using EDCompanion.Reader.Ingest;

namespace EDCompanion.Reader.Journal;

/// <summary>
/// Surveille Market.json, écrit par le jeu quand un marché est consulté (à quai).
/// Lecture complète du fichier, envoi seulement si le contenu a changé.
/// </summary>
public sealed class MarketWatcher : IDisposable
{
    private readonly string _directory;
    private readonly Action<MarketEnvelope> _onMarket;

    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Starts null, so the first non-blank read is always sent.
    /// </summary>
    private string? _lastContent;
    private readonly object _lock = new();

    public MarketWatcher(string directory, Action<MarketEnvelope> onMarket)
    {
        _directory = directory;
        _onMarket = onMarket;
    }

    public void Start()
    {
        Directory.CreateDirectory(_directory);

        _watcher = new FileSystemWatcher(_directory, "Market.json")
        {
            NotifyFilter = NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += (_, _) => ReadIfChanged();
        _watcher.Created += (_, _) => ReadIfChanged();

        _pollTimer = new System.Threading.Timer(_ => ReadIfChanged(), null, dueTime: 2000, period: 2000);
    }

    /// <summary>
    /// The read, compare and callback run under _lock, because watcher events and timer ticks come
    /// from different threads.
    /// </summary>
    private void ReadIfChanged()
    {
        lock (_lock)
        {
            var path = Path.Combine(_directory, "Market.json");
            if (!File.Exists(path))
            {
                return;
            }

            string content;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                content = reader.ReadToEnd();
            }
            catch (IOException)
            {
                // A locked file is skipped, and the next tick or event retries.
                return;
            }

            if (string.IsNullOrWhiteSpace(content) || content == _lastContent)
            {
                return;
            }

            // The text is remembered before parsing, so a malformed file is not re-parsed on every
            // tick, only after it changes.
            _lastContent = content;

            System.Text.Json.JsonElement payload;
            try
            {
                payload = System.Text.Json.JsonDocument.Parse(content).RootElement.Clone();
            }
            catch (System.Text.Json.JsonException)
            {
                return;
            }

            _onMarket(new MarketEnvelope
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
