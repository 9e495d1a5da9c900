/*
 * Tests the journal tailer on its own. It is started on the test journal folder with a fresh
 * ReaderState, with a callback that collects each envelope under a lock, and with a last delegate
 * that returns null. Received formats what arrived as file, line and type for comparison.
 */
using EDCompanion.Reader.Ingest;
using EDCompanion.Reader.Journal;
using static EDCompanion.Reader.Tests.ReaderHome;

namespace EDCompanion.Reader.Tests;

public sealed class JournalTailerTests : IDisposable
{
    private readonly ReaderHome _home = new();
    private readonly List<JournalEventEnvelope> _received = new();

    public void Dispose() => _home.Dispose();

    private JournalTailer StartTailer()
    {
        // The callback can run off the test thread, hence the lock it shares with Received.
        var tailer = new JournalTailer(_home.JournalDirectory, ReaderState.Load(), e => { lock (_received) _received.Add(e); }, () => null);
        tailer.Start();
        return tailer;
    }

    private string[] Received()
    {
        lock (_received)
        {
            return _received.Select(e => $"{e.SourceFile}:{e.SourceLine} {e.Payload.GetProperty("event").GetString()}").ToArray();
        }
    }

    [Fact]
    public void HalfWrittenLastLineWaitsForItsNewline()
    {
        using var tailer = StartTailer();

        // The second line lacks its closing brace and newline, so only the first can be delivered
        // until the rest is written.
        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n{\"event\":\"Docked\"");
        Assert.True(WaitUntil(() => Received().Length == 1));
        _home.AppendJournal("Journal.1.log", "}\n");

        Assert.True(WaitUntil(() => Received().Length == 2));
        Assert.Equal("Journal.1.log:2 Docked", Received()[1]);
    }

    [Fact]
    public void LinesOfOtherTypesAndLinesThatAreNotJsonAreSkippedButCounted()
    {
        using var tailer = StartTailer();

        // Music is not a sent type, "not json" fails to parse and the third line has no event. All
        // three are still counted, so FSDJump keeps line number 4.
        _home.AppendJournal("Journal.1.log", "{\"event\":\"Music\"}\nnot json\n{\"timestamp\":1}\n{\"event\":\"FSDJump\"}\n");

        Assert.True(WaitUntil(() => Received().Length == 1));
        Assert.Equal("Journal.1.log:4 FSDJump", Received()[0]);
    }

    [Fact]
    public void FilesPresentAtStartAreNotResent_AndARestartResumesFromTheSavedState()
    {
        // This line exists before the first start, so it must never be sent.
        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n");
        using (var tailer = StartTailer())
        {
            _home.AppendJournal("Journal.1.log", "{\"event\":\"Docked\"}\n");
            Assert.True(WaitUntil(() => Received().Length == 1));
        }
        // This line is written while no tailer runs. The restarted tailer must pick it up from the
        // saved position without sending Docked again.
        _home.AppendJournal("Journal.1.log", "{\"event\":\"Undocked\"}\n");

        using var restarted = StartTailer();

        Assert.True(WaitUntil(() => Received().Length == 2));
        // Line numbers count from the start of the file, including the unsent first line.
        Assert.Equal(new[] { "Journal.1.log:1 Docked", "Journal.1.log:2 Undocked" }, Received());
    }
}
