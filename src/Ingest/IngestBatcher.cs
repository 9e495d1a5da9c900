/*
 * Collects journal events and the latest status, route, market and cargo snapshots from other
 * threads, and a timer drains them into one IngestBatch per tick for IngestClient. Journal events
 * queue in order up to a cap, while each snapshot kind keeps only its newest value behind its own
 * lock. A flush takes the snapshots, adds up to 200 events, and on failure puts them back for the
 * next tick.
 */
using System.Collections.Concurrent;

namespace EDCompanion.Reader.Ingest;

public sealed class IngestBatcher : IDisposable
{
    // Pas d'envoi de plus de 200 evenements a la fois.
    private const int MaxEventsPerRequest = 200;

    // Borne du tampon si l'API est longtemps injoignable : on garde uniquement
    // les événements les plus récents.
    private const int MaxQueuedEvents = 20_000;

    private readonly IngestClient _client;
    private readonly ConcurrentQueue<JournalEventEnvelope> _pendingEvents = new();
    private StatusSnapshotEnvelope? _pendingStatus;
    private NavRouteEnvelope? _pendingNavRoute;
    private MarketEnvelope? _pendingMarket;
    private CargoEnvelope? _pendingCargo;
    private readonly object _statusLock = new();
    private readonly object _navRouteLock = new();
    private readonly object _marketLock = new();
    private readonly object _cargoLock = new();
    private readonly Timer _flushTimer;
    private readonly Action<string>? _onStatus;
    private int _flushing; // 0 = idle, 1 = en cours
    /// <summary>
    /// Approximate queue size kept with Interlocked beside the queue; it drives the overflow cap
    /// and the pending figure in the status message.
    /// </summary>
    private int _queuedEventCount;

    public IngestBatcher(IngestClient client, TimeSpan flushInterval, Action<string>? onStatus = null)
    {
        _client = client;
        _onStatus = onStatus;
        // The first tick comes after one interval; the returned task is discarded, and a tick that
        // fires while a flush is running returns at once through the _flushing guard.
        _flushTimer = new Timer(_ => _ = FlushAsync(), null, flushInterval, flushInterval);
    }

    public void Enqueue(JournalEventEnvelope envelope)
    {
        // Past 20,000 the oldest event is dropped before the new one is added. Example: at 20,000
        // queued, the next call raises the count to 20,001, dequeues one and decrements back to
        // 20,000.
        if (Interlocked.Increment(ref _queuedEventCount) > MaxQueuedEvents
            && _pendingEvents.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queuedEventCount);
        }
        _pendingEvents.Enqueue(envelope);
    }

    public void Enqueue(StatusSnapshotEnvelope envelope)
    {
        lock (_statusLock)
        {
            // Overwrites any unsent snapshot, so only the latest status is sent.
            _pendingStatus = envelope;
        }
    }

    public void Enqueue(NavRouteEnvelope envelope)
    {
        lock (_navRouteLock)
        {
            _pendingNavRoute = envelope;
        }
    }

    public void Enqueue(MarketEnvelope envelope)
    {
        lock (_marketLock)
        {
            _pendingMarket = envelope;
        }
    }

    public void Enqueue(CargoEnvelope envelope)
    {
        lock (_cargoLock)
        {
            _pendingCargo = envelope;
        }
    }

    private async Task FlushAsync()
    {
        // Exchange returns the previous flag, so only the caller that switched it from 0 to 1
        // proceeds.
        if (Interlocked.Exchange(ref _flushing, 1) == 1)
        {
            return;
        }
        try
        {
            StatusSnapshotEnvelope? status;
            // Each snapshot is taken and cleared under its lock, so an Enqueue racing the flush
            // lands either in this batch or in the next.
            lock (_statusLock)
            {
                status = _pendingStatus;
                _pendingStatus = null;
            }

            NavRouteEnvelope? navRoute;
            lock (_navRouteLock)
            {
                navRoute = _pendingNavRoute;
                _pendingNavRoute = null;
            }

            MarketEnvelope? market;
            lock (_marketLock)
            {
                market = _pendingMarket;
                _pendingMarket = null;
            }

            CargoEnvelope? cargo;
            lock (_cargoLock)
            {
                cargo = _pendingCargo;
                _pendingCargo = null;
            }

            if (_pendingEvents.IsEmpty && status is null && navRoute is null && market is null && cargo is null)
            {
                return;
            }

            var batch = new IngestBatch();
            if (status is not null)
            {
                batch.StatusSnapshots.Add(status);
            }

            if (navRoute is not null)
            {
                batch.NavRoute = navRoute;
            }

            if (market is not null)
            {
                batch.Market = market;
            }

            if (cargo is not null)
            {
                batch.Cargo = cargo;
            }

            // Caps the request at 200 events; a backlog of 1,000 needs five successful ticks.
            while (batch.Events.Count < MaxEventsPerRequest && _pendingEvents.TryDequeue(out JournalEventEnvelope? ev))
            {
                batch.Events.Add(ev);
                Interlocked.Decrement(ref _queuedEventCount);
            }

            bool sent = await _client.SendBatchAsync(batch, CancellationToken.None);
            if (!sent)
            {
                // Remet les événements dans la queue pour retenter au cycle suivant.
                foreach (JournalEventEnvelope ev in batch.Events)
                {
                    // Failed events go back at the tail, after any events enqueued during the
                    // send.
                    _pendingEvents.Enqueue(ev);
                    Interlocked.Increment(ref _queuedEventCount);
                }
                // On n'ecrase pas un snapshot plus recent arrive pendant l'envoi.
                lock (_statusLock)
                {
                    _pendingStatus ??= status;
                }
                lock (_navRouteLock)
                {
                    _pendingNavRoute ??= navRoute;
                }
                lock (_marketLock)
                {
                    _pendingMarket ??= market;
                }
                lock (_cargoLock)
                {
                    _pendingCargo ??= cargo;
                }
                _onStatus?.Invoke("Backend injoignable, nouvel essai au prochain cycle");
                return;
            }

            // Read after the send, so it counts events that arrived meanwhile.
            int remaining = _queuedEventCount;
            _onStatus?.Invoke(remaining > 0
                ? $"OK ({batch.Events.Count} événements envoyés, {remaining} en attente)"
                : $"OK ({batch.Events.Count} événements, {batch.StatusSnapshots.Count} statut)");
        }
        finally
        {
            Interlocked.Exchange(ref _flushing, 0);
        }
    }

    public void Dispose() => _flushTimer.Dispose();
}
