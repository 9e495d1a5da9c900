/*
 * Hosts the tray icon and wires up the reading pipeline. StartPipeline creates an IngestClient and
 * an IngestBatcher, then the journal tailer and four watchers. Their callbacks enqueue every
 * envelope into the batcher and update the status window. The components are built even without an
 * API key but are started only when the config is set. Saving the settings dialog tears everything
 * down and rebuilds it, and Quit disposes the same components before exiting.
 */
using EDCompanion.Reader.Config;
using EDCompanion.Reader.Ingest;
using EDCompanion.Reader.Journal;
using EDCompanion.Reader.UI;

namespace EDCompanion.Reader;

public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly ReaderConfig _config;

    private JournalTailer? _journalTailer;
    private StatusWatcher? _statusWatcher;
    private NavRouteWatcher? _navRouteWatcher;
    private MarketWatcher? _marketWatcher;
    private CargoWatcher? _cargoWatcher;
    private IngestClient? _ingestClient;
    private IngestBatcher? _batcher;
    private StatusForm? _statusForm;

    public TrayApplicationContext()
    {
        _config = ReaderConfig.LoadOrCreate();

        var contextMenu = new ContextMenuStrip();
        // The disabled first item acts as a title line.
        contextMenu.Items.Add("ED Companion Reader", null, (_, _) => { }).Enabled = false;
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Afficher le suivi", null, (_, _) => ShowStatusForm());
        contextMenu.Items.Add("Paramètres", null, (_, _) => ShowSettingsForm());
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Quitter", null, (_, _) => ExitApplication());

        _trayIcon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = contextMenu,
            Visible = true,
            Text = "ED Companion Reader — démarrage…"
        };
        // Double-clicking opens the same status window as the menu item.
        _trayIcon.DoubleClick += (_, _) => ShowStatusForm();

        if (!_config.IsConfigured)
        {
            _trayIcon.ShowBalloonTip(5000, "ED Companion Reader",
                "Clé API non configurée. Clic droit > Paramètres.", ToolTipIcon.Warning);
        }

        StartPipeline();
    }

    private void ShowStatusForm()
    {
        // The window hides when the user closes it, so it is normally reused. A new one is created
        // only the first time or after the old one has been disposed.
        if (_statusForm is null || _statusForm.IsDisposed)
        {
            _statusForm = new StatusForm();
        }

        _statusForm.Show();
        _statusForm.WindowState = FormWindowState.Normal;
        _statusForm.BringToFront();
        _statusForm.Activate();
    }

    private void ShowSettingsForm()
    {
        using var settingsForm = new SettingsForm(_config);
        // Only OK restarts the pipeline; Cancel leaves it running as is. SettingsForm writes into
        // this same _config instance, so the restart sees the new key.
        if (settingsForm.ShowDialog() == DialogResult.OK)
        {
            RestartPipeline();
        }
    }

    private void RestartPipeline()
    {
        // The producers are disposed before the batcher and client they feed.
        _journalTailer?.Dispose();
        _statusWatcher?.Dispose();
        _navRouteWatcher?.Dispose();
        _marketWatcher?.Dispose();
        _cargoWatcher?.Dispose();
        _batcher?.Dispose();
        _ingestClient?.Dispose();
        StartPipeline();
    }

    private void StartPipeline()
    {
        var journalDirectory = JournalLocator.GetJournalDirectory();
        // A fresh ReaderState is loaded on each start, and the tailer receives it.
        var readerState = ReaderState.Load();

        _ingestClient = new IngestClient(_config);
        // The tray tooltip is capped at 63 characters. The prefix is 22 characters, so a
        // 50-character status gives 72 and is cut to 63.
        _batcher = new IngestBatcher(_ingestClient, TimeSpan.FromSeconds(1.5), status =>
        {
            _trayIcon.Text = ("ED Companion Reader — " + status).Length > 63
                ? ("ED Companion Reader — " + status).Substring(0, 63)
                : "ED Companion Reader — " + status;
            _statusForm?.SetConnectionStatus(status);
        });

        // The lambdas read the _batcher and _statusWatcher fields when they run, not when they are
        // created, so after a restart they use the new instances.
        _journalTailer = new JournalTailer(journalDirectory, readerState, envelope =>
        {
            _batcher.Enqueue(envelope);
            if (envelope.Payload.TryGetProperty("event", out var eventTypeElement))
            {
                _statusForm?.AppendEvent(eventTypeElement.GetString() ?? "?", DateTime.UtcNow);
            }
        }, () => _statusWatcher?.CurrentPosition);

        _statusWatcher = new StatusWatcher(journalDirectory, envelope =>
        {
            _batcher.Enqueue(envelope);
            _statusForm?.SetLastStatusUpdate(DateTime.UtcNow);
        });

        _navRouteWatcher = new NavRouteWatcher(journalDirectory, envelope =>
        {
            _batcher.Enqueue(envelope);
        });

        _marketWatcher = new MarketWatcher(journalDirectory, envelope =>
        {
            _batcher.Enqueue(envelope);
        });

        _cargoWatcher = new CargoWatcher(journalDirectory, envelope =>
        {
            _batcher.Enqueue(envelope);
        });

        // Without an API key nothing is started, so no files are read until the settings are saved
        // with a key.
        if (!_config.IsConfigured)
        {
            _trayIcon.Text = "ED Companion Reader — clé API manquante";
            _statusForm?.SetConnectionStatus("clé API manquante — voir Paramètres");
            return;
        }

        try
        {
            // If a Start call throws, the components started before it keep running, and the error
            // is shown in the tray and the status window.
            _journalTailer.Start();
            _statusWatcher.Start();
            _navRouteWatcher.Start();
            _marketWatcher.Start();
            _cargoWatcher.Start();
            _trayIcon.Text = "ED Companion Reader — en écoute";
            _statusForm?.SetConnectionStatus("en écoute");
        }
        catch (Exception ex)
        {
            _trayIcon.Text = "ED Companion Reader — erreur de démarrage";
            _statusForm?.SetConnectionStatus("erreur — " + ex.Message);
            _trayIcon.ShowBalloonTip(8000, "ED Companion Reader", $"Erreur: {ex.Message}", ToolTipIcon.Error);
        }
    }

    private void ExitApplication()
    {
        // The icon is hidden first so it leaves the tray before the components are disposed.
        _trayIcon.Visible = false;
        _journalTailer?.Dispose();
        _statusWatcher?.Dispose();
        _navRouteWatcher?.Dispose();
        _marketWatcher?.Dispose();
        _cargoWatcher?.Dispose();
        _batcher?.Dispose();
        _ingestClient?.Dispose();
        _statusForm?.Dispose();
        Application.Exit();
    }
}
