/*
 * Drives the reader end to end through its tray on the shared UI thread, with a ReaderHome for its
 * files and an IngestListener as its backend. Each test saves a key or none, starts a TrayReader,
 * writes journal or snapshot files, and uses WaitUntil to wait for what reaches the listener, the
 * tray text or the windows. xUnit makes a new instance per test, so each test gets fresh folders
 * and a fresh endpoint. Dispose closes the listener before it empties the folders.
 */
using System.Reflection;
using System.Text.Json;
using EDCompanion.Reader.Config;
using EDCompanion.Reader.UI;
using static EDCompanion.Reader.Tests.ReaderHome;
using static EDCompanion.Reader.Tests.TrayReader;

namespace EDCompanion.Reader.Tests;

/// <summary>
/// One test per job of the reader, through its tray as the program starts it.
/// </summary>
public sealed class JobTests : IDisposable
{
    private readonly ReaderHome _home = new();
    private readonly IngestListener _backend = new();

    public void Dispose()
    {
        _backend.Dispose();
        _home.Dispose();
    }

    /// <summary>
    /// Formats an event as file, line and type, for example Journal.1.log:2 Docked, for comparison
    /// in the assertions.
    /// </summary>
    private static string EventText(JsonElement e) =>
        $"{e.GetProperty("sourceFile").GetString()}:{e.GetProperty("sourceLine").GetInt32()} {e.GetProperty("payload").GetProperty("event").GetString()}";

    [Fact]
    public void Start_ShowsTheTrayMenu_AndADoubleClickOpensTheStatusWindow() => OnUiThread(() =>
    {
        using var reader = new TrayReader("key");

        Assert.True(reader.Icon.Visible);
        Assert.Equal(
            new[] { "ED Companion Reader", "", "Afficher le suivi", "Paramètres", "", "Quitter" },
            reader.Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "" : i.Text));
        // The first item is a title and stays disabled.
        Assert.False(reader.MenuItem("ED Companion Reader").Enabled);

        // The double-click is raised through the protected OnDoubleClick by reflection, so it acts
        // as a user's double-click on the icon.
        typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(reader.Icon, new object[] { EventArgs.Empty });
        Assert.Contains(Application.OpenForms.OfType<StatusForm>(), f => f.Visible);
    });

    [Fact]
    public void StartWithoutKey_CreatesAnEmptyKey_AndReadsAndSendsNothing() => OnUiThread(() =>
    {
        // No key is saved beforehand, so the reader has to create the config itself.
        using var reader = new TrayReader();
        _home.AppendJournal("Journal.1.log", "{\"event\":\"Docked\"}\n");

        // The reader writes a config with an empty ApiKey and shows the missing key in the tray
        // text.
        Assert.Equal("", JsonDocument.Parse(File.ReadAllText(ReaderConfig.ConfigPath)).RootElement.GetProperty("ApiKey").GetString());
        Assert.Equal("ED Companion Reader — clé API manquante", reader.Icon.Text);
        // The expected result is false: within 4 seconds neither a state file nor any batch
        // appears, even though a journal line was written.
        Assert.False(WaitUntil(() => File.Exists(_home.StatePath) || _backend.Batches.Count > 0, seconds: 4));
    });

    [Fact]
    public void Settings_CancelChangesNothing_SaveStoresTheTrimmedKeyAndRunValueAndRestartsThePipeline() => OnUiThread(() =>
    {
        using var reader = new TrayReader("old-key");

        // Cancel must leave both the stored key and the Run value untouched, whatever was typed or
        // ticked.
        reader.InSettings(dialog =>
        {
            Assert.Equal("old-key", Find<TextBox>(dialog).Text);
            Assert.False(Find<CheckBox>(dialog).Checked);
            Find<TextBox>(dialog).Text = "other";
            Find<CheckBox>(dialog).Checked = true;
            Button(dialog, "Annuler");
        });
        Assert.Equal("old-key", ReaderConfig.LoadOrCreate().ApiKey);
        Assert.Null(RunValue);

        reader.InSettings(dialog =>
        {
            // The spaces around the key test the trimming, so the stored key must be new-key.
            Find<TextBox>(dialog).Text = "  new-key  ";
            Find<CheckBox>(dialog).Checked = true;
            Button(dialog, "Enregistrer");
        });
        Assert.Equal("new-key", ReaderConfig.LoadOrCreate().ApiKey);
        // Launch at login stores the quoted executable path as the Run value.
        Assert.Equal($"\"{Application.ExecutablePath}\"", RunValue);

        // A line written after saving must go out with the new key, which shows the pipeline
        // restarted with it.
        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n");
        Assert.True(WaitUntil(() => _backend.Batches.Count > 0));
        Assert.Equal("Bearer new-key", _backend.Batches[0].Authorization);
    });

    [Fact]
    public void JournalEvents_EachNewLineOfAnAllowedTypeIsSentOnceWithItsFileAndLine() => OnUiThread(() =>
    {
        using var reader = new TrayReader("key");

        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n");
        Assert.True(WaitUntil(() => _backend.Events.Count == 1));
        _home.AppendJournal("Journal.1.log", "{\"event\":\"Docked\"}\n");
        Assert.True(WaitUntil(() => _backend.Events.Count == 2));

        // Lets the 2 s poll read the file again.
        WaitUntil(() => false, seconds: 2.5);
        // Each line was sent once with its 1-based line number, and the extra poll added no
        // duplicate.
        Assert.Equal(new[] { "Journal.1.log:1 FSDJump", "Journal.1.log:2 Docked" }, _backend.Events.Select(EventText));
    });

    [Fact]
    public void ScanOrganic_IsSentWithTheLatestStatusPosition() => OnUiThread(() =>
    {
        using var reader = new TrayReader("key");

        // The test waits until this status has been sent, so the reader holds a position before
        // the ScanOrganic line arrives.
        _home.Write("Status.json", "{\"Latitude\":12.5,\"Longitude\":-3.25,\"PlanetRadius\":2500000.0}");
        Assert.True(WaitUntil(() => _backend.Batches.Any(b => b.Body.GetProperty("statusSnapshots").GetArrayLength() > 0)));
        _home.AppendJournal("Journal.1.log", "{\"event\":\"ScanOrganic\",\"Genus\":\"Bacterium\"}\n");

        Assert.True(WaitUntil(() => _backend.Events.Count == 1));
        // The expected values come from Status.json, not from the journal line, which carries only
        // Genus.
        var payload = _backend.Events[0].GetProperty("payload");
        Assert.Equal(12.5, payload.GetProperty("Latitude").GetDouble());
        Assert.Equal(-3.25, payload.GetProperty("Longitude").GetDouble());
        Assert.Equal(2500000.0, payload.GetProperty("PlanetRadius").GetDouble());
    });

    [Fact]
    public void Snapshots_StatusNavRouteMarketAndCargoAreSent() => OnUiThread(() =>
    {
        using var reader = new TrayReader("key");

        _home.Write("Status.json", "{\"Flags\":1}");
        _home.Write("NavRoute.json", "{\"Route\":[{\"StarSystem\":\"Sol\"}]}");
        _home.Write("Market.json", "{\"MarketID\":7}");
        _home.Write("Cargo.json", "{\"Count\":3}");

        // Collects the payloads sent under one property across all accepted batches.
        // statusSnapshots is an array and the others are single objects, so both shapes are
        // flattened into one list.
        List<string> Sent(string name) => _backend.Batches
            .SelectMany(b => !b.Body.TryGetProperty(name, out var sent) ? new List<JsonElement>()
                : sent.ValueKind == JsonValueKind.Array ? sent.EnumerateArray().ToList() : new List<JsonElement> { sent })
            .Select(sent => sent.GetProperty("payload").GetRawText()).ToList();
        Assert.True(WaitUntil(() => new[] { "statusSnapshots", "navRoute", "market", "cargo" }.All(name => Sent(name).Count > 0)));
        // Exactly one of each is expected: the contents are sent as written and are not repeated
        // in later batches.
        Assert.Equal(new[] { "{\"Flags\":1}" }, Sent("statusSnapshots"));
        Assert.Equal(new[] { "{\"Route\":[{\"StarSystem\":\"Sol\"}]}" }, Sent("navRoute"));
        Assert.Equal(new[] { "{\"MarketID\":7}" }, Sent("market"));
        Assert.Equal(new[] { "{\"Count\":3}" }, Sent("cargo"));
    });

    [Fact]
    public void Delivery_PostsTheBatchWithTheKey_AndKeepsWhatARefusedPostCarried() => OnUiThread(() =>
    {
        // The backend refuses from the start, so the first post fails.
        _backend.StatusCode = 401;
        using var reader = new TrayReader("key");
        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n");
        _home.Write("Status.json", "{\"Flags\":1}");
        // Waits for a refused request that carries both the journal event and the status, and for
        // the tray to report the backend as unreachable.
        Assert.True(WaitUntil(() => _backend.Requests.Any(r => r.Body.GetProperty("events").GetArrayLength() == 1 && r.Body.GetProperty("statusSnapshots").GetArrayLength() == 1)
            && reader.Icon.Text.Contains("Backend injoignable")));

        // Once the backend accepts, the event and the status held from the refused post must each
        // be delivered exactly once.
        _backend.StatusCode = 200;
        Assert.True(WaitUntil(() => reader.Icon.Text.StartsWith("ED Companion Reader — OK")));
        // The count is summed over all accepted batches, so the check holds however the later
        // posts split the content.
        Assert.True(WaitUntil(() => _backend.Batches.Sum(b => b.Body.GetProperty("statusSnapshots").GetArrayLength()) == 1 && _backend.Events.Count == 1));
        Assert.All(_backend.Batches, b => Assert.Equal(("/api/ingest", "Bearer key"), (b.Path, b.Authorization)));
        Assert.Equal("Journal.1.log:1 FSDJump", EventText(_backend.Events[0]));
        Assert.Contains(_backend.Batches, b => b.Body.GetProperty("statusSnapshots").EnumerateArray().Any(s => s.GetProperty("payload").GetRawText() == "{\"Flags\":1}"));
    });

    [Fact]
    public void StatusWindow_ShowsConnectionLastStatusAndEventsNewestFirst() => OnUiThread(() =>
    {
        using var reader = new TrayReader("key");
        // The window is opened before any data arrives, which checks that it updates while it is
        // shown.
        reader.Click("Afficher le suivi");
        var window = Application.OpenForms.OfType<StatusForm>().Single(f => f.Visible);

        _home.Write("Status.json", "{\"Flags\":1}");
        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n{\"event\":\"Docked\"}\n");

        var list = Find<ListBox>(window);
        // Waits for the status label to read OK, for two events in the list, and for the
        // last-status label to be filled in rather than end with a dash.
        Assert.True(WaitUntil(() => Find<Label>(window, l => l.Text.StartsWith("Statut")).Text.StartsWith("Statut : OK")
            && list.Items.Count == 2 && !Find<Label>(window, l => l.Text.StartsWith("Dernière")).Text.EndsWith("—")));
        // The newest event comes first: Docked, the later line, is on top.
        Assert.EndsWith("Docked", (string)list.Items[0]);
        Assert.EndsWith("FSDJump", (string)list.Items[1]);
    });

    [Fact]
    public void Quit_StopsThePipeline_RemovesTheIcon_AndEndsTheProgram() => OnUiThread(() =>
    {
        using var reader = new TrayReader("key");
        // The timer clicks Quitter only after Application.Run has started the message loop, so the
        // test can see whether quitting ends that loop.
        using var quit = new System.Windows.Forms.Timer { Interval = 200 };
        quit.Tick += (_, _) =>
        {
            quit.Stop();
            reader.Click("Quitter");
        };
        quit.Start();

        // Returns only once quitting has ended the context's loop.
        Application.Run(reader.Context);

        Assert.False(reader.Icon.Visible);
        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n");
        // After quitting, no batch is sent within 4 seconds, and the state file never records the
        // journal file.
        Assert.False(WaitUntil(() => _backend.Batches.Count > 0 || File.Exists(_home.StatePath) && File.ReadAllText(_home.StatePath).Contains("Journal.1.log"), seconds: 4));
    });
}
