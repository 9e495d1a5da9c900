/*
 * Sets up and tears down the reader's folders for a test: the config folder, which also holds
 * state.json, and the journal folder, both under the user profile. The constructor empties them
 * through Dispose and recreates the journal folder. Dispose deletes both folders and removes the
 * EDCompanionReader Run value. WaitUntil is the polling wait the tests share, and it pumps
 * messages when called on the TrayReader UI thread.
 */
using EDCompanion.Reader.Config;
using EDCompanion.Reader.Journal;
using Microsoft.Win32;

namespace EDCompanion.Reader.Tests;

/// <summary>
/// The reader's files under the test run's HOME (a temporary folder), emptied before and after each test.
/// </summary>
public sealed class ReaderHome : IDisposable
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static readonly string ConfigDirectory = Path.GetDirectoryName(ReaderConfig.ConfigPath)!;

    public string JournalDirectory { get; } = JournalLocator.GetJournalDirectory();
    public string StatePath { get; } = Path.Combine(ConfigDirectory, "state.json");

    public ReaderHome()
    {
        // The profile must lie under the temp path, because Dispose deletes folders recursively.
        if (!Home.StartsWith(Path.GetTempPath().TrimEnd('/')))
        {
            throw new InvalidOperationException($"HOME ({Home}) must be a temporary folder: see the README's test command.");
        }
        // Clears what an earlier test left behind before this one starts.
        Dispose();
        Directory.CreateDirectory(JournalDirectory);
    }

    /// <summary>
    /// Reads and writes the reader's value under the current user's Run key. Setting null deletes
    /// the value, and a value that is already missing is not an error.
    /// </summary>
    public static object? RunValue
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue("EDCompanionReader");
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (value is null)
            {
                key.DeleteValue("EDCompanionReader", throwOnMissingValue: false);
            }
            else
            {
                key.SetValue("EDCompanionReader", value);
            }
        }
    }

    public void AppendJournal(string fileName, string text) => File.AppendAllText(Path.Combine(JournalDirectory, fileName), text);

    public void Write(string fileName, string text) => File.WriteAllText(Path.Combine(JournalDirectory, fileName), text);

    /// <summary>
    /// Pumps the UI thread's messages until the condition holds or the time is up; false when it never held.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }
            // Pumping messages here lets timers, clicks and form updates on the UI thread go on
            // during the wait. Any other thread only sleeps.
            if (Thread.CurrentThread == TrayReader.UiThread)
            {
                Application.DoEvents();
            }
            Thread.Sleep(50);
        }
        return true;
    }

    public void Dispose()
    {
        foreach (var directory in new[] { ConfigDirectory, JournalDirectory })
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        RunValue = null;
    }
}
