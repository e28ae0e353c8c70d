// Stand-in for the update endpoint, for local runs and tests only: serves the bytes of one JSON
// file at GET /api/zahvat/latest on http://localhost:<port>/ (read on each request); anything
// else is 404. Point the app at it with ZAHVAT_UPDATE_URL=http://localhost:<port>/api/zahvat/latest.
// Usage: UpdateServer <json-file> [port]
using System.Net;

namespace UpdateServer;

public static class Server
{
	/// <summary>Starts serving <paramref name="file"/> on localhost:<paramref name="port"/>; dispose to stop.</summary>
	public static IDisposable Start(string file, int port)
	{
		var listener = new HttpListener();
		listener.Prefixes.Add($"http://localhost:{port}/");
		listener.Start();
		_ = Task.Run(async () =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = await listener.GetContextAsync(); }
				catch { break; }
				try { Answer(ctx, file); }
				catch (Exception ex) { Console.Error.WriteLine(ex.Message); ctx.Response.StatusCode = 500; }
				finally { ctx.Response.Close(); }
			}
		});
		return listener;
	}

	private static void Answer(HttpListenerContext ctx, string file)
	{
		var req = ctx.Request;
		if (req.HttpMethod != "GET" || req.Url?.AbsolutePath != "/api/zahvat/latest")
		{
			ctx.Response.StatusCode = 404;
			return;
		}
		var body = File.ReadAllBytes(file);
		ctx.Response.StatusCode = 200;
		ctx.Response.ContentType = "application/json";
		ctx.Response.ContentLength64 = body.Length;
		ctx.Response.OutputStream.Write(body);
	}
}

public static class Program
{
	public static void Main(string[] args)
	{
		if (args.Length < 1)
		{
			Console.Error.WriteLine("Usage: UpdateServer <json-file> [port]");
			Environment.Exit(2);
		}
		var port = args.Length > 1 ? int.Parse(args[1]) : 8766;
		using var server = Server.Start(Path.GetFullPath(args[0]), port);
		Console.WriteLine($"UpdateServer: http://localhost:{port}/api/zahvat/latest serves {args[0]}; Enter stops");
		Console.ReadLine();
	}
}
