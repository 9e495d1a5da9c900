// Stand-in for the companion backend, which can't be reached from here: it serves only the
// ingest endpoint that the reader posts to (POST /api/ingest).
// Usage: IngestServer <port> <api-key> [file]; each accepted batch is appended to the file as one
// line of JSON (default: ingest-batches.jsonl) and summed up on the console.
using System.Net;
using System.Text.Json;

var port = int.Parse(args[0]);
var apiKey = args[1];
var outputFile = args.Length > 2 ? args[2] : "ingest-batches.jsonl";

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Ingest stand-in on http://127.0.0.1:{port}/api/ingest, batches appended to {outputFile}");

while (true)
{
    var context = listener.GetContext();
    context.Response.StatusCode = Handle(context.Request);
    context.Response.Close();
}

int Handle(HttpListenerRequest request)
{
    if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/api/ingest")
    {
        return 404;
    }
    if (request.Headers["Authorization"] != $"Bearer {apiKey}")
    {
        Console.WriteLine($"refused (401): Authorization = {request.Headers["Authorization"]}");
        return 401;
    }

    JsonElement batch;
    try
    {
        using var document = JsonDocument.Parse(request.InputStream);
        batch = document.RootElement.Clone();
    }
    catch (JsonException ex)
    {
        Console.WriteLine($"refused (400): {ex.Message}");
        return 400;
    }
    File.AppendAllText(outputFile, JsonSerializer.Serialize(batch) + "\n");

    var events = batch.TryGetProperty("events", out var eventsElement) ? eventsElement.EnumerateArray().ToList() : [];
    var eventText = string.Join(", ", events.Select(e =>
        $"{(e.GetProperty("payload").TryGetProperty("event", out var type) ? type.GetString() : "?")} " +
        $"{e.GetProperty("sourceFile").GetString()}:{e.GetProperty("sourceLine").GetInt32()}"));
    var snapshots = new List<string>();
    if (batch.TryGetProperty("statusSnapshots", out var statusElement) && statusElement.GetArrayLength() > 0)
    {
        snapshots.Add($"status x{statusElement.GetArrayLength()}");
    }
    snapshots.AddRange(new[] { "navRoute", "market", "cargo" }.Where(name => batch.TryGetProperty(name, out _)));
    Console.WriteLine($"batch: {events.Count} events [{eventText}]; snapshots: {(snapshots.Count > 0 ? string.Join(", ", snapshots) : "none")}");
    return 200;
}
