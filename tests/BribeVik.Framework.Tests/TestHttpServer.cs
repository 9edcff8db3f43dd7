/*
 * Runs a loopback HTTP server on a free port for tests. A background task accepts requests one at
 * a time and queues each request and its body text. It then asks the handler for a status and a
 * JSON body, passing the running count of requests. The loop ends once the listener stops
 * listening or GetContextAsync throws, which Dispose brings about by closing the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace BribeVik.Framework.Tests;

/// <summary>An HTTP server on 127.0.0.1 that answers each request from the given handler and records it.</summary>
internal sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestHttpServer(Func<int, (int Status, string Body)> handler)
    {
        BaseUrl = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The task is not awaited, so the constructor returns as soon as listening starts.
        // Requests are served in order, and the next one is not read until the current response is
        // closed.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener makes the pending wait throw, and returning here ends
                    // the task without faulting it.
                    return;
                }

                Requests.Enqueue(context.Request);
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    Bodies.Enqueue(await reader.ReadToEndAsync());
                }

                // The count is taken after enqueueing, so the handler sees 1 for the first request
                // and 2 for the second. A test can therefore script a different answer for each
                // attempt.
                var (status, body) = handler(Requests.Count);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public ConcurrentQueue<HttpListenerRequest> Requests { get; } = new();

    public ConcurrentQueue<string> Bodies { get; } = new();

    public void Dispose() => _listener.Close();
}
