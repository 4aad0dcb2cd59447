using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalmeLin.APP.Tests;

/// <summary>
/// A loopback stand-in for the backend: answers each request with what <see cref="Respond"/>
/// returns, records the requests, and points the clients at itself through GALMELIN_SERVER_URL.
/// Local data goes to a temp folder (XDG_DATA_HOME).
/// </summary>
public sealed class FakeBackend : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string Body, string? Authorization);

    private readonly HttpListener _listener = new();
    private readonly List<Request> _requests = new();

    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "galmelin-tests-" + Environment.ProcessId);

    static FakeBackend()
    {
        Directory.CreateDirectory(DataHome); // GetFolderPath gives "" for a folder that does not exist
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Temp files (update downloads) of this run only, apart from other runs on the machine.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(DataHome, "tmp")).FullName);
    }

    public FakeBackend(Func<Request, (int Status, object? Body)>? respond = null)
    {
        Respond = respond ?? (_ => (200, new { }));
        int port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
        Environment.SetEnvironmentVariable("GALMELIN_SERVER_URL", BaseUrl);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Status and body for a request: a string or byte[] is sent as it is, an Action&lt;HttpListenerContext&gt;
    /// writes the response itself, anything else goes as web JSON. "GET /" is the probe.
    /// </summary>
    public Func<Request, (int Status, object? Body)> Respond { get; set; }

    public IReadOnlyList<Request> Requests { get { lock (_requests) return _requests.ToList(); } }

    /// <summary>The requests other than the "GET /" probes.</summary>
    public IReadOnlyList<Request> Calls => Requests.Where(r => r.PathAndQuery != "/").ToList();

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var request = new Request(
                    context.Request.HttpMethod,
                    context.Request.Url!.PathAndQuery,
                    await reader.ReadToEndAsync(),
                    context.Request.Headers["Authorization"]);
                lock (_requests) _requests.Add(request);

                var (status, body) = Respond(request);
                if (body is Action<HttpListenerContext> write)
                {
                    context.Response.StatusCode = status;
                    write(context);
                    continue;
                }

                var bytes = body switch
                {
                    null => Array.Empty<byte>(),
                    byte[] raw => raw,
                    string text => Encoding.UTF8.GetBytes(text),
                    _ => JsonSerializer.SerializeToUtf8Bytes(body, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                };
                context.Response.StatusCode = status;
                context.Response.ContentType = body is string or byte[] ? "text/plain" : "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GALMELIN_SERVER_URL", null);
        _listener.Close();
    }
}
