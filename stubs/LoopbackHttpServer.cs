// Stand-in support: a small HTTP server on 127.0.0.1 (HttpListener) for the stand-ins of the
// maker's update and licence servers, which cannot be reached from here. Not part of the program.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DorviTia.Stubs;

public abstract class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected LoopbackHttpServer()
    {
        // A port that the system has just handed out is free for the listener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>The address to hand to the service under test.</summary>
    public string Url { get; }

    protected abstract (int Status, string Json) Respond(HttpListenerRequest request);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            (int status, string json) = Respond(context.Request);
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
