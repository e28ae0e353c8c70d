using System.IO.Pipes;
using System.Text;

namespace Zahvat;

/// <summary>Передача пути файла от второй копии первой — через именованный канал пользователя.</summary>
internal static class OpenPipe
{
	// Per user by name; CurrentUserOnly also checks the owner on both ends.
	private static readonly string Name = "Zahvat-by-brivelor-open-" + Environment.UserName;

	/// <summary>Отдать путь работающей копии; false — её нет или она не ответила.</summary>
	public static bool Send(string path)
	{
		try
		{
			using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
			pipe.Connect(2000);
			pipe.Write(Encoding.UTF8.GetBytes(path));
			pipe.Flush();
			return true;
		}
		catch { return false; }
	}

	/// <summary>Принимать пути в фоновом потоке; <paramref name="onPath"/> вызывается в нём же.</summary>
	public static void Listen(Action<string> onPath)
	{
		new Thread(() =>
		{
			while (true)
			{
				try
				{
					using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
					pipe.WaitForConnection();
					using var ms = new MemoryStream();
					pipe.CopyTo(ms);
					var path = Encoding.UTF8.GetString(ms.ToArray());
					if (path.Length > 0) onPath(path);
				}
				catch { Thread.Sleep(500); }   // e.g. the name is taken; try again later
			}
		}) { IsBackground = true, Name = "OpenPipe" }.Start();
	}
}
