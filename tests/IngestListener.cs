/*
 * Runs a loopback HTTP endpoint for the tests and points the reader at it by setting
 * EDCOMPANION_API_URL. The constructor picks a free port, starts listening and starts Serve on a
 * pool thread. Serve records each request's path, Authorization header, JSON body and the status
 * it was answered with, under a lock that Requests shares. Tests change StatusCode to make the
 * reader meet refusals, then read Requests, Batches or Events. Dispose clears the variable and
 * closes the listener, which makes GetContext throw and ends Serve.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace EDCompanion.Reader.Tests;

/// <summary>
/// An HTTP listener on 127.0.0.1 that the reader reaches through EDCOMPANION_API_URL: it answers
/// StatusCode and records each request with the answer it got.
/// </summary>
public sealed class IngestListener : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<(string Path, string? Authorization, JsonElement Body, int StatusCode)> _requests = new();

    public int StatusCode { get; set; } = 200;

    public IngestListener()
    {
        // Binding to port 0 lets the system choose a free port, which is released at once so the
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(url);
        _listener.Start();
        Environment.SetEnvironmentVariable("EDCOMPANION_API_URL", url);
        Task.Run(Serve);
    }

    public List<(string Path, string? Authorization, JsonElement Body, int StatusCode)> Requests
    {
        // The copy is taken under the lock, so callers can enumerate it while Serve keeps adding.
        get { lock (_requests) return _requests.ToList(); }
    }

    /// <summary>
    /// The requests that were answered with success.
    /// </summary>
    public List<(string Path, string? Authorization, JsonElement Body, int StatusCode)> Batches => Requests.Where(r => r.StatusCode == 200).ToList();

    public List<JsonElement> Events => Batches.SelectMany(b => b.Body.GetProperty("events").EnumerateArray()).ToList();

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            // StatusCode is read once per request, so the recorded status and the one sent back
            // agree even if a test changes it in between.
            var statusCode = StatusCode;
            using var document = JsonDocument.Parse(context.Request.InputStream);
            lock (_requests)
            {
                _requests.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], document.RootElement.Clone(), statusCode));
            }
            context.Response.StatusCode = statusCode;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EDCOMPANION_API_URL", null);
        _listener.Close();
    }
}
