using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using EDCompanion.Reader.Config;

namespace EDCompanion.Reader.Tests;

/// <summary>
/// The reader's tray as the program starts it, reached through its icon and menu; disposing it
/// clicks "Quitter".
/// </summary>
public sealed class TrayReader : IDisposable
{
    public TrayApplicationContext Context { get; }
    public NotifyIcon Icon { get; }

    public TrayReader(string? apiKey = null)
    {
        if (apiKey is not null)
        {
            new ReaderConfig { ApiKey = apiKey }.Save();
        }
        Context = new TrayApplicationContext();
        Icon = (NotifyIcon)typeof(TrayApplicationContext).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Context)!;
    }

    public ToolStripItem MenuItem(string text) => Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    public void Click(string text) => MenuItem(text).PerformClick();

    /// <summary>
    /// Clicks "Paramètres" and hands the modal dialog, once open, to the action.
    /// </summary>
    public void InSettings(Action<Form> action)
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<UI.SettingsForm>().FirstOrDefault(f => f.Visible);
            if (dialog is not null)
            {
                timer.Stop();
                action(dialog);
            }
        };
        timer.Start();
        Click("Paramètres");
    }

    public static T Find<T>(Control parent, Func<T, bool>? match = null) where T : Control =>
        parent.Controls.OfType<T>().First(c => match?.Invoke(c) ?? true);

    public static void Button(Form form, string text) => Find<Button>(form, b => b.Text == text).PerformClick();

    /// <summary>
    /// The program's UI thread: one for the whole run, as Mono's forms post a quit to the thread that
    /// first used them.
    /// </summary>
    private static readonly BlockingCollection<Action> UiQueue = new();
    public static readonly Thread UiThread = StartUiThread();

    private static Thread StartUiThread()
    {
        var thread = new Thread(() =>
        {
            foreach (var action in UiQueue.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    public static void OnUiThread(Action action)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiQueue.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the UI thread did not finish the test");
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    public void Dispose()
    {
        if (Icon.Visible)
        {
            Click("Quitter");
        }
        // Takes the quit that the click posted, so that it ends no later loop.
        Application.DoEvents();
    }
}
