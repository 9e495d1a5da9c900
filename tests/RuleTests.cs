/*
 * Tests single rules of the reader's parts outside the tray: the NavRoute watcher's filtering, the
 * batcher's split and snapshot limits, the client's failure result, and the config, state,
 * settings and status windows. Each class gets a fresh ReaderHome or IngestListener per test. The
 * form tests run on the shared UI thread through OnUiThread.
 */
using System.Text.Json;
using EDCompanion.Reader.Config;
using EDCompanion.Reader.Ingest;
using EDCompanion.Reader.Journal;
using EDCompanion.Reader.UI;
using static EDCompanion.Reader.Tests.ReaderHome;
using static EDCompanion.Reader.Tests.TrayReader;

namespace EDCompanion.Reader.Tests;

public sealed class SnapshotTests : IDisposable
{
    private readonly ReaderHome _home = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public void AnEmptyRouteAndUnchangedContentAreNotSent()
    {
        var routes = new List<string>();
        // The callback keeps only the Route array's raw text, so the sends can be compared in
        // order.
        using var watcher = new NavRouteWatcher(_home.JournalDirectory, e => { lock (routes) routes.Add(e.Payload.GetProperty("Route").GetRawText()); });
        watcher.Start();

        _home.Write("NavRoute.json", "{\"Route\":[\"A\"]}");
        Assert.True(WaitUntil(() => routes.Count == 1));
        // Each wait lets the 2 s poll read the file again.
        WaitUntil(() => false, seconds: 2.5);
        // After A has been polled again unchanged, an empty route is written, and neither of these
        // may be sent.
        _home.Write("NavRoute.json", "{\"Route\":[]}");
        WaitUntil(() => false, seconds: 2.5);
        _home.Write("NavRoute.json", "{\"Route\":[\"B\"]}");

        Assert.True(WaitUntil(() => routes.Count == 2));
        // Only A and B arrive: the repeated poll of A and the empty route produced nothing.
        Assert.Equal(new[] { "[\"A\"]", "[\"B\"]" }, routes);
    }
}

public sealed class IngestTests : IDisposable
{
    private readonly IngestListener _backend = new();

    public void Dispose() => _backend.Dispose();

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    [Fact]
    public void ABatchCarriesAtMost200Events_TheRestFollow_AndOnlyTheNewestSnapshotWaits()
    {
        using var client = new IngestClient(new ReaderConfig { ApiKey = "key" });
        using var batcher = new IngestBatcher(client, TimeSpan.FromMilliseconds(500));
        batcher.Enqueue(new StatusSnapshotEnvelope { CapturedAt = "1", Payload = Json("{\"Flags\":1}") });
        batcher.Enqueue(new StatusSnapshotEnvelope { CapturedAt = "2", Payload = Json("{\"Flags\":2}") });
        for (var line = 1; line <= 250; line++)
        {
            batcher.Enqueue(new JournalEventEnvelope { SourceFile = "Journal.1.log", SourceLine = line, Payload = Json("{\"event\":\"Scan\"}") });
        }

        // The test expects the 250 events split into 200 and 50, and of the two snapshots only the
        // newer one, Flags 2, sent once in the first batch.
        Assert.True(WaitUntil(() => _backend.Batches.Count == 2));
        var batches = _backend.Batches.Select(b => b.Body).ToList();
        Assert.Equal(200, batches[0].GetProperty("events").GetArrayLength());
        Assert.Equal(2, batches[0].GetProperty("statusSnapshots").EnumerateArray().Single().GetProperty("payload").GetProperty("Flags").GetInt32());
        Assert.Equal(Enumerable.Range(201, 50), batches[1].GetProperty("events").EnumerateArray().Select(e => e.GetProperty("sourceLine").GetInt32()));
        // The older snapshot is not sent, and the newer one is not repeated in the second batch.
        Assert.Equal(0, batches[1].GetProperty("statusSnapshots").GetArrayLength());
    }

    [Fact]
    public async Task APostThatCannotReachTheBackendFails()
    {
        // Disposing the listener first closes it and clears EDCOMPANION_API_URL before the client
        // is created.
        _backend.Dispose();
        using var client = new IngestClient(new ReaderConfig { ApiKey = "key" });
        var batch = new IngestBatch();
        batch.Events.Add(new JournalEventEnvelope { SourceFile = "Journal.1.log", SourceLine = 1, Payload = Json("{\"event\":\"Scan\"}") });

        // A post that cannot be delivered comes back as false rather than as an exception.
        Assert.False(await client.SendBatchAsync(batch, CancellationToken.None));
    }
}

public sealed class FileAndFormTests : IDisposable
{
    private readonly ReaderHome _home = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public void AMalformedConfigThrows_WhileAMalformedStateFallsBackToAnEmptyState()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ReaderConfig.ConfigPath)!);
        // Both files get the same broken text to contrast the two loaders: the config must throw,
        // while the state must come back empty.
        File.WriteAllText(ReaderConfig.ConfigPath, "{ not json");
        File.WriteAllText(_home.StatePath, "{ not json");

        Assert.ThrowsAny<JsonException>(() => ReaderConfig.LoadOrCreate());
        Assert.Empty(ReaderState.Load().Files);
    }

    [Fact]
    public void SavingSettingsWithLaunchAtLoginOffRemovesTheRunValue() => OnUiThread(() =>
    {
        // A Run value set beforehand makes the dialog open with launch at login ticked, as the
        // next assertion checks.
        RunValue = "\"old.exe\"";
        using var dialog = new SettingsForm(new ReaderConfig { ApiKey = "key" });
        dialog.Show();
        Assert.True(Find<CheckBox>(dialog).Checked);

        Find<CheckBox>(dialog).Checked = false;
        Button(dialog, "Enregistrer");

        // Unticking and saving removes the value, not just its content.
        Assert.Null(RunValue);
    });

    [Fact]
    public void StatusWindowKeepsThe200NewestEvents_AndHidesOnAUsersClose() => OnUiThread(() =>
    {
        using var window = new StatusForm();
        window.Show();
        // 201 events go into a list that keeps 200: E201, the newest, comes first, E1 is dropped,
        // and E2 is left last at index 199.
        for (var i = 1; i <= 201; i++)
        {
            window.AppendEvent($"E{i}", DateTime.UtcNow);
        }
        var list = Find<ListBox>(window);
        Assert.Equal(200, list.Items.Count);
        Assert.EndsWith("E201", (string)list.Items[0]);
        Assert.EndsWith("E2", (string)list.Items[199]);

        // Closing must hide the window and leave it undisposed, so it can be shown again.
        window.Close();

        Assert.False(window.IsDisposed);
        Assert.False(window.Visible);
    });
}
