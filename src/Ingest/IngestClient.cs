/*
 * Posts IngestBatch objects as JSON to the ingest endpoint with a bearer API key, reducing every
 * outcome to a bool for the batcher's retry logic.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using EDCompanion.Reader.Config;

namespace EDCompanion.Reader.Ingest;

public sealed class IngestClient : IDisposable
{
    private const string ApiBaseUrl = "https://companion-service.example";
    private readonly HttpClient _http;

    public IngestClient(ReaderConfig config)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("EDCOMPANION_API_URL") ?? ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(10)
        };
        // The key is read once here; a later config change needs a new client.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
    }

    public async Task<bool> SendBatchAsync(IngestBatch batch, CancellationToken ct)
    {
        if (batch.Events.Count == 0 && batch.StatusSnapshots.Count == 0 && batch.NavRoute is null && batch.Market is null && batch.Cargo is null)
        {
            // An empty batch counts as sent without a request.
            return true;
        }
        try
        {
            HttpResponseMessage response = await _http.PostAsJsonAsync("/api/ingest", batch, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // A timeout after 10 seconds or a network error returns false, as does any non-success
            // status.
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
