/*
 * Watches Status.json, reading it on file-change events and on a 2-second poll, and passes each
 * new, parseable content to the onSnapshot callback as a timestamped snapshot. It also extracts
 * latitude, longitude, planet radius and body name into CurrentPosition for other threads. Both
 * triggers go through one locked method, so reads never overlap and unchanged content is skipped.
 */
using System.Text.Json;
using EDCompanion.Reader.Ingest;

namespace EDCompanion.Reader.Journal;

public readonly record struct StatusPosition(
    double Latitude,
    double Longitude,
    double? PlanetRadius,
    string? BodyName);

public sealed class StatusWatcher : IDisposable
{
    private readonly string _directory;
    private readonly Action<StatusSnapshotEnvelope> _onSnapshot;
    private readonly object _lock = new();
    /// <summary>
    /// Separate from _lock, so CurrentPosition readers are not blocked during a file read.
    /// </summary>
    private readonly object _positionLock = new();
    private FileSystemWatcher? _watcher;
    private Timer? _pollTimer;
    /// <summary>
    /// Compared as raw text to drop duplicate change events and unchanged polls.
    /// </summary>
    private string _lastContent = "";
    private StatusPosition? _currentPosition;

    public StatusPosition? CurrentPosition
    {
        get
        {
            lock (_positionLock)
            {
                return _currentPosition;
            }
        }
    }

    public StatusWatcher(string directory, Action<StatusSnapshotEnvelope> onSnapshot)
    {
        _directory = directory;
        _onSnapshot = onSnapshot;
    }

    public void Start()
    {
        // FileSystemWatcher throws for a missing directory, so it is created first.
        Directory.CreateDirectory(_directory);
        // Status.json est reecrit en continu : on garde un watcher mais on le
        // double d'un poll pour ne pas manquer une ecriture.
        _watcher = new FileSystemWatcher(_directory, "Status.json")
        {
            NotifyFilter = NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        _watcher.Changed += (_, _) => ReadIfChanged();
        _pollTimer = new Timer(_ => ReadIfChanged(), null, 2000, 2000);
    }

    private void ReadIfChanged()
    {
        lock (_lock)
        {
            string path = Path.Combine(_directory, "Status.json");
            if (!File.Exists(path))
            {
                return;
            }
            string content;
            try
            {
                // FileShare.ReadWrite lets the read proceed while another process holds the file
                // open for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                content = reader.ReadToEnd();
            }
            catch (IOException)
            {
                return; // write in progress, next tick retries
            }
            if (string.IsNullOrWhiteSpace(content) || content == _lastContent)
            {
                return;
            }
            // Stored before parsing, so content that fails to parse is not retried until the file
            // changes.
            _lastContent = content;
            JsonElement payload;
            try
            {
                // Clone detaches the element from the JsonDocument, so the payload outlives it.
                payload = JsonDocument.Parse(content).RootElement.Clone();
            }
            catch (JsonException)
            {
                return;
            }
            lock (_positionLock)
            {
                // Becomes null when either coordinate is missing or non-numeric; radius and body
                // name are set only when present with the right type.
                _currentPosition = payload.TryGetProperty("Latitude", out JsonElement latEl)
                    && latEl.ValueKind == JsonValueKind.Number
                    && payload.TryGetProperty("Longitude", out JsonElement lonEl)
                    && lonEl.ValueKind == JsonValueKind.Number
                        ? new StatusPosition(
                            latEl.GetDouble(),
                            lonEl.GetDouble(),
                            payload.TryGetProperty("PlanetRadius", out JsonElement radEl) && radEl.ValueKind == JsonValueKind.Number
                                ? radEl.GetDouble()
                                : null,
                            payload.TryGetProperty("BodyName", out JsonElement bodyEl) && bodyEl.ValueKind == JsonValueKind.String
                                ? bodyEl.GetString()
                                : null)
                        : null;
            }
            var envelope = new StatusSnapshotEnvelope
            {
                CapturedAt = DateTime.UtcNow.ToString("o"),
                Payload = payload
            };
            // The callback runs inside _lock, so a slow handler delays the next read.
            _onSnapshot(envelope);
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _pollTimer?.Dispose();
    }
}
