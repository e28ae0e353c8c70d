// Stand-in for the licence server, for local runs and tests: it always refuses.
// POST …/activate → 403 {"ok":false,"error":"key_not_found"}, POST …/trial → 403
// {"ok":false,"error":"trial_unavailable"}, anything else → 404. It issues no licence.
// Run: LicenseServer [port] (default 8765), listening on http://localhost:<port>/.
using System.Net;
using System.Text;

namespace LicenseServer;

public static class Server
{
    /// <summary>Starts answering on localhost:<paramref name="port"/>; disposing the listener stops it.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(() => Serve(listener));
        return listener;
    }

    private static async Task Serve(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            Answer(ctx);
        }
    }

    private static void Answer(HttpListenerContext ctx)
    {
        ctx.Request.InputStream.CopyTo(Stream.Null);
        var path = ctx.Request.Url!.AbsolutePath;
        var post = ctx.Request.HttpMethod == "POST";
        var error = post && path.EndsWith("/activate") ? "key_not_found"
                  : post && path.EndsWith("/trial") ? "trial_unavailable" : null;
        var res = ctx.Response;
        if (error == null) res.StatusCode = 404;
        else
        {
            var body = Encoding.UTF8.GetBytes($"{{\"ok\":false,\"error\":\"{error}\"}}");
            res.StatusCode = 403;
            res.ContentType = "application/json";
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body);
        }
        res.Close();
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        using var listener = Start(port);
        Console.WriteLine($"LicenseServer: http://localhost:{port}/ — refuses every key and trial");
        Thread.Sleep(Timeout.Infinite);
    }
}
