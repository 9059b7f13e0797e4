/*
 * A small HTTP server on 127.0.0.1 for the tests: it records every request it gets and answers
 * each one as the test's function says, writing the returned body as it is.
 */
namespace CmpClient.Tests;

using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Headers holds the listener's own header collection, and Body is the whole input read as text.
/// </summary>
internal sealed record RecordedRequest(string Method, string Path, NameValueCollection Headers, string Body);

internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<RecordedRequest, HttpListenerResponse, string> _answer;

    public LoopbackServer(Func<RecordedRequest, HttpListenerResponse, string> answer)
    {
        _answer = answer;
        // Starting a TcpListener on port 0 lets the operating system choose a free port, which is
        // released again so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        // Serve runs in the background and handles one request at a time until the listener is
        // closed.
        _ = Task.Run(Serve);
    }

    public Uri Url { get; }

    public List<RecordedRequest> Requests { get; } = [];

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            using var reader = new StreamReader(context.Request.InputStream);
            var request = new RecordedRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers, await reader.ReadToEndAsync());
            // The lock guards the add, since Serve runs on a thread other than the test's.
            lock (Requests)
            {
                Requests.Add(request);
            }
            // The content type is set before _answer runs, so an answer function can replace it,
            // as the charset test does; the status stays 200 unless it sets one.
            context.Response.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes(_answer(request, context.Response));
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
