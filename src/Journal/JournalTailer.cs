/*
 * Streams new journal lines as JournalEventEnvelope callbacks. Start seeds every journal file not
 * yet in ReaderState to its current end. After that, a watcher on Journal.*.log and a 2-second
 * poll over the files known to the state both call ReadNewLines. That method reads from the saved
 * byte offset up to the last newline and parses each line. It keeps only events in
 * MvpEventTypes.Allowed, adds the position from the getCurrentPosition callback to ScanOrganic
 * events, and then saves the advanced offset and line count. The lock keeps two threads from
 * reading and advancing a file's offset at the same time.
 */
using EDCompanion.Reader.Ingest;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EDCompanion.Reader.Journal;

public sealed class JournalTailer : IDisposable
{
    private readonly string _directory;
    private readonly ReaderState _state;
    private readonly Action<JournalEventEnvelope> _onEvent;
    /// <summary>
    /// This callback is queried only for event types in PositionEventTypes. A null result sends the
    /// event without position fields.
    /// </summary>
    private readonly Func<StatusPosition?> _getCurrentPosition;

    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _pollTimer;
    private readonly object _lock = new();

    // Ces events sont enrichis avec la dernière position reçue via Status.json.
    private static readonly HashSet<string> PositionEventTypes = new()
    {
        "ScanOrganic",
    };

    public JournalTailer(string directory, ReaderState state, Action<JournalEventEnvelope> onEvent, Func<StatusPosition?> getCurrentPosition)
    {
        _directory = directory;
        _state = state;
        _onEvent = onEvent;
        _getCurrentPosition = getCurrentPosition;
    }

    public void Start()
    {
        Directory.CreateDirectory(_directory);

        // Seeding runs before the watcher starts, so files already present are not replayed. Files
        // already tracked in the state keep their saved offset, so lines written while the reader
        // was stopped are sent on the first poll or event.
        SeedExistingFilesToEndOfFile();

        _watcher = new FileSystemWatcher(_directory, "Journal.*.log")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += (_, args) => ReadNewLines(args.Name);
        _watcher.Created += (_, args) => ReadNewLines(args.Name);

        // Poll périodique en complément du watcher (FileSystemWatcher peut rater des events
        // sur les fichiers modifiés en écriture continue).
        _pollTimer = new System.Threading.Timer(_ => PollAllKnownFiles(), null, dueTime: 2000, period: 2000);
    }

    /// <summary>
    /// Les fichiers journaux existants encore inconnus sont positionnés en fin de fichier,
    /// sans renvoyer leur contenu historique. Seules les nouvelles lignes ensuite sont envoyées.
    /// </summary>
    private void SeedExistingFilesToEndOfFile()
    {
        foreach (var path in Directory.EnumerateFiles(_directory, "Journal.*.log"))
        {
            var fileName = Path.GetFileName(path);
            if (!_state.Files.ContainsKey(fileName))
            {
                var fileInfo = new FileInfo(path);
                // LineCount starts at 0 here, so for a seeded file SourceLine counts lines from
                // the seed point, not from the top of the file.
                _state.SetPosition(fileName, new FileReadPosition { ByteOffset = fileInfo.Length, LineCount = 0 });
            }
        }
        _state.Save();
    }

    private void PollAllKnownFiles()
    {
        // ToArray copies the keys first, so the loop does not walk the live key collection while
        // ReadNewLines updates positions.
        foreach (var fileName in _state.Files.Keys.ToArray())
        {
            ReadNewLines(fileName);
        }
    }

    private void ReadNewLines(string fileName)
    {
        lock (_lock)
        {
            var fullPath = Path.Combine(_directory, fileName);
            if (!File.Exists(fullPath))
            {
                return;
            }

            var position = _state.GetPosition(fileName);

            try
            {
                using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // If the file is no longer than the saved offset, there is nothing new to read.
                if (stream.Length <= position.ByteOffset)
                {
                    return;
                }

                stream.Seek(position.ByteOffset, SeekOrigin.Begin);
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);

                var content = reader.ReadToEnd();

                // On n'avance la position que jusqu'à la dernière ligne complète (terminée par \n)
                // pour ne jamais envoyer une ligne à moitié écrite par Elite.
                var lastNewlineIndex = content.LastIndexOf('\n');
                if (lastNewlineIndex < 0)
                {
                    return;
                }

                // Example: if the unread text is "A\nB\nC", the last newline is at index 3. So
                // "A\nB\n" is consumed and "C" stays unread until its newline arrives.
                var consumedText = content[..(lastNewlineIndex + 1)];
                var lines = consumedText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var rawLine in lines)
                {
                    // Splitting on \n leaves a trailing \r on CRLF lines, and it is removed before
                    // the blank check and parsing.
                    var line = rawLine.TrimEnd('\r');
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // The count is taken before parsing and filtering, so SourceLine stays the
                    // line's position among non-blank lines even when earlier lines were skipped.
                    position.LineCount++;

                    JsonElement payload;
                    try
                    {
                        // A line that is not valid JSON is skipped but still counted.
                        payload = JsonDocument.Parse(line).RootElement.Clone();
                    }
                    catch (JsonException)
                    {
                        continue;
                    }

                    if (!payload.TryGetProperty("event", out var eventTypeElement) ||
                        eventTypeElement.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    var eventType = eventTypeElement.GetString();
                    // The set compares ordinally, so the event name must match its case exactly.
                    if (!MvpEventTypes.Allowed.Contains(eventType!))
                    {
                        continue;
                    }

                    if (PositionEventTypes.Contains(eventType!))
                    {
                        var currentPosition = _getCurrentPosition();
                        if (currentPosition is not null)
                        {
                            payload = EnrichWithPosition(payload, currentPosition.Value);
                        }
                    }

                    _onEvent(new JournalEventEnvelope
                    {
                        SourceFile = fileName,
                        SourceLine = position.LineCount,
                        Payload = payload,
                    });
                }

                // The offset moves by UTF-8 bytes, not characters, because Seek works in bytes; an
                // "é" adds 2. The offset and count are saved only after every line in the batch
                // has been passed to _onEvent.
                position.ByteOffset += System.Text.Encoding.UTF8.GetByteCount(consumedText);
                _state.SetPosition(fileName, position);
                _state.Save();
            }
            catch (IOException)
            {
                // Fichier verrouillé momentanément par Elite — on retentera au prochain poll/event.
            }
        }
    }

    private static JsonElement EnrichWithPosition(JsonElement payload, StatusPosition position)
    {
        // JsonElement is read-only, so the payload is re-parsed as a mutable JsonObject, given the
        // fields, and serialized back. Any existing Latitude, Longitude or PlanetRadius keys are
        // overwritten.
        var node = JsonNode.Parse(payload.GetRawText())!.AsObject();
        node["Latitude"] = position.Latitude;
        node["Longitude"] = position.Longitude;
        // PlanetRadius is added only when the position carries a value.
        if (position.PlanetRadius is double radius)
        {
            node["PlanetRadius"] =radius;
        }
        return JsonDocument.Parse(node.ToJsonString()).RootElement.Clone();
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _pollTimer?.Dispose();
    }
}
