using EDCompanion.Reader.Ingest;
using EDCompanion.Reader.Journal;

namespace EDCompanion.Reader.Tests;

public sealed class JournalTailerTests : IDisposable
{
    private readonly ReaderHome _home = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public void HalfWrittenLastLineWaitsForItsNewline()
    {
        var received = new List<JournalEventEnvelope>();
        using var tailer = new JournalTailer(_home.JournalDirectory, ReaderState.Load(), e => { lock (received) received.Add(e); }, () => null);
        tailer.Start();

        _home.AppendJournal("Journal.1.log", "{\"event\":\"FSDJump\"}\n{\"event\":\"Docked\"");
        Assert.True(ReaderHome.WaitUntil(() => received.Count == 1));
        _home.AppendJournal("Journal.1.log", "}\n");

        Assert.True(ReaderHome.WaitUntil(() => received.Count == 2));
        Assert.Equal(2, received[1].SourceLine);
        Assert.Equal("Docked", received[1].Payload.GetProperty("event").GetString());
    }
}
