/*
 * Turns NavRoute.json into NavRouteEnvelope callbacks, using the same watcher and 2-second poll
 * trigger as the other snapshot watchers. ReadIfChanged reads the whole file under a lock, drops
 * blank or unchanged text, and parses it. It sends the cloned root with a UTC capture time unless
 * its Route array is empty.
 */
using EDCompanion.Reader.Ingest;

namespace EDCompanion.Reader.Journal;

/// <summary>
/// Surveille NavRoute.json, écrit par le jeu à chaque plot de route. Lecture complète
/// du fichier, envoi seulement si le contenu a changé.
/// </summary>
public sealed class NavRouteWatcher : IDisposable
{
    private readonly string _directory;
    private readonly Action<NavRouteEnvelope> _onRoute;

    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Holds the last non-blank text even when it was not sent, so an empty route also becomes the
    /// comparison point.
    /// </summary>
    private string? _lastContent;
    private readonly object _lock = new();

    public NavRouteWatcher(string directory, Action<NavRouteEnvelope> onRoute)
    {
        _directory = directory;
        _onRoute = onRoute;
    }

    public void Start()
    {
        Directory.CreateDirectory(_directory);

        _watcher = new FileSystemWatcher(_directory, "NavRoute.json")
        {
            NotifyFilter = NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += (_, _) => ReadIfChanged();
        _watcher.Created += (_, _) => ReadIfChanged();

        _pollTimer = new System.Threading.Timer(_ => ReadIfChanged(), null, dueTime: 2000, period: 2000);
    }

    private void ReadIfChanged()
    {
        // Watcher events and timer ticks run on different threads, and the lock serializes them.
        lock (_lock)
        {
            var path = Path.Combine(_directory, "NavRoute.json");
            if (!File.Exists(path))
            {
                return;
            }

            string content;
            try
            {
                // Shared access lets the read succeed while the game holds the file open.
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

            // Example: route A is sent, then the cleared file with Route = [] is stored but not
            // sent. When A is plotted again, its text differs from the stored empty one, so A is
            // sent again.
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

            // Une route vide (Route = []) n'est pas envoyée.
            if (payload.TryGetProperty("Route", out var routeElement) && routeElement.GetArrayLength() == 0)
            {
                return;
            }

            // A payload with no Route property passes the empty-route check and is sent.
            _onRoute(new NavRouteEnvelope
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
