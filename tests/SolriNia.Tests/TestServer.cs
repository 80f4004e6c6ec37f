/*
 * Serves in-memory files over HTTP for tests: a background loop answers each request from Files,
 * logs its path in Requested, and runs until Dispose closes the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SolriNia.Tests;

/// <summary>HTTP server on 127.0.0.1 and a free port, serving the bytes each test sets; other paths answer 404.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<string> Requested { get; } = new();
    public string Url { get; }

    public TestServer()
    {
        // Binding port 0 makes the system pick a free port; the probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            Requested.Enqueue(path);
            if (Files.TryGetValue(path, out var body))
            {
                // The length is set before the body so the response is not chunked.
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
