/*
 * A tracking window that is updated from background threads. SetConnectionStatus,
 * SetLastStatusUpdate and AppendEvent all route their changes through RunOnUiThread. That method
 * posts each change to the form's thread when needed and drops it once the form is disposed.
 * Events are listed newest first and trimmed to MaxLogEntries. A user close only hides the form,
 * so the tray context can show the same instance again.
 */
namespace EDCompanion.Reader.UI;

public sealed class StatusForm : Form
{
    /// <summary>
    /// Example: with 200 entries, inserting a 201st at the top removes the oldest one at the
    /// bottom.
    /// </summary>
    private const int MaxLogEntries = 200;

    private readonly Label _connectionStatusLabel;
    private readonly Label _lastStatusUpdateLabel;
    private readonly ListBox _eventLogListBox;

    public StatusForm()
    {
        Text = "ED Companion Reader — Suivi";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(480, 360);
        MinimumSize = new System.Drawing.Size(360, 260);

        _connectionStatusLabel = new Label
        {
            Left = 12,
            Top = 10,
            Width = 456,
            Height = 20,
            Text = "Statut : démarrage…",
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        _lastStatusUpdateLabel = new Label
        {
            Left = 12,
            Top = 30,
            Width = 456,
            Height = 20,
            Text = "Dernière position reçue : —",
            ForeColor = System.Drawing.SystemColors.GrayText,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        var logLabel = new Label
        {
            Left = 12,
            Top = 54,
            Width = 456,
            Height = 16,
            Text = "Événements journal (navigation, exploration) :",
            ForeColor = System.Drawing.SystemColors.GrayText,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        _eventLogListBox = new ListBox
        {
            Left = 12,
            Top = 72,
            Width = 456,
            Height = 274,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            HorizontalScrollbar = true
        };

        Controls.Add(_connectionStatusLabel);
        Controls.Add(_lastStatusUpdateLabel);
        Controls.Add(logLabel);
        Controls.Add(_eventLogListBox);

        // Fermer la fenêtre = cacher (l'app continue dans le tray).
        FormClosing += (_, e) =>
        {
            // Other close reasons, such as Application.Exit or a Windows shutdown, pass through,
            // so the form really closes.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    public void SetConnectionStatus(string text)
    {
        RunOnUiThread(() => _connectionStatusLabel.Text = "Statut : " + text);
    }

    public void SetLastStatusUpdate(DateTime occurredAtUtc)
    {
        // The time arrives in UTC and is shown in local time as hours, minutes and seconds.
        RunOnUiThread(() => _lastStatusUpdateLabel.Text = $"Dernière position reçue : {occurredAtUtc.ToLocalTime():HH:mm:ss}");
    }

    public void AppendEvent(string eventType, DateTime occurredAtUtc)
    {
        RunOnUiThread(() =>
        {
            _eventLogListBox.Items.Insert(0, $"{occurredAtUtc.ToLocalTime():HH:mm:ss}  {eventType}");
            while (_eventLogListBox.Items.Count > MaxLogEntries)
            {
                _eventLogListBox.Items.RemoveAt(_eventLogListBox.Items.Count - 1);
            }
        });
    }

    private void RunOnUiThread(Action action)
    {
        // Updates that arrive after disposal are dropped.
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                // BeginInvoke queues the update without waiting, so calling threads are not held
                // up by the UI. The catch covers the form being disposed between the check and the
                // call.
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
                // Fenêtre fermée pendant l'appel — ignorer.
            }
        }
        else
        {
            action();
        }
    }
}
