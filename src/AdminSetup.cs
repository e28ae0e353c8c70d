using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Zahvat;

/// <summary>
/// Режим администратора: задача при входе пользователя запускает с наивысшими правами
/// защищённую копию программы из Program Files.
/// </summary>
internal static class AdminSetup
{
	private const string TaskName = "Zahvat-brivelor";

	/// <summary>Защищённая копия: писать в Program Files может только администратор.</summary>
	public static string ProtectedExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zahvat", "Zahvat.exe");

	public static bool RunningFromProtected => string.Equals(Environment.ProcessPath, ProtectedExe, StringComparison.OrdinalIgnoreCase);

	/// <summary>Есть ли задача; вызывается и без прав администратора.</summary>
	public static bool TaskExists()
	{
		try
		{
			dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
			svc.Connect();
			svc.GetFolder("\\").GetTask(TaskName);
			return true;
		}
		catch (Exception ex) when ((uint)ex.HResult == 0x80070005) { return true; }   // there, but hidden from a process without rights
		catch { return false; }
	}

	/// <summary>Включить режим (запуск с правами, --admin-setup): копия, задача, запуск копии. 0 — удалось.</summary>
	public static int Setup(bool show = false)
	{
		try
		{
			var home = Settings.Load().HomeExe;
			Directory.CreateDirectory(Path.GetDirectoryName(ProtectedExe)!);
			Install.CopyPlain(File.Exists(home) ? home : Environment.ProcessPath!, ProtectedExe);

			var user = SecurityElement.Escape(Environment.UserDomainName + "\\" + Environment.UserName);
			// Battery and time limits are off: the task is the running program itself.
			var xml = $"""
				<?xml version="1.0" encoding="UTF-16"?>
				<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
				  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{user}</UserId></LogonTrigger></Triggers>
				  <Principals><Principal id="Author"><UserId>{user}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
				  <Settings>
				    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
				    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
				    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
				    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
				  </Settings>
				  <Actions Context="Author"><Exec><Command>"{SecurityElement.Escape(ProtectedExe)}"</Command><Arguments>--tray</Arguments></Exec></Actions>
				</Task>
				""";
			var file = Path.Combine(Path.GetTempPath(), TaskName + ".xml");
			File.WriteAllText(file, xml, Encoding.Unicode);
			var code = Schtasks($"/Create /TN \"{TaskName}\" /XML \"{file}\" /F");
			File.Delete(file);
			if (code != 0)
			{
				App.Log("Права администратора: задача не создалась — schtasks " + code);
				return code;
			}

			// The new copy is elevated too; --after waits until this one lets go of the mutex.
			Process.Start(new ProcessStartInfo(ProtectedExe, show ? "--after --show" : "--after --tray") { UseShellExecute = false });
			return 0;
		}
		catch (Exception ex)
		{
			App.Log("Права администратора: не включились — " + ex.GetType().Name);
			return 1;
		}
	}

	/// <summary>Выключить режим (--admin-remove) и вернуть обычный «Захват» без прав. 0 — удалось.</summary>
	public static int RemoveElevated()
	{
		var home = Remove(true);
		try
		{
			Elevation.ShellOpen(home ?? Environment.ProcessPath!, "--after --show");
			return 0;
		}
		catch (Exception ex)
		{
			App.Log("Права администратора: обычный «Захват» не запустился — " + ex.GetType().Name);
			return 1;
		}
	}

	/// <summary>Снять режим при удалении программы (--admin-uninstall). 0 — удалось.</summary>
	public static int RemoveForUninstall()
	{
		Remove(false);
		return TaskExists() ? 1 : 0;
	}

	/// <summary>
	/// Убрать задачу и защищённую копию (работающую — после перезагрузки).
	/// С <paramref name="relaunch"/> — путь обычного exe, если он есть; иначе null.
	/// </summary>
	public static string? Remove(bool relaunch)
	{
		try
		{
			if (TaskExists())
			{
				var code = Schtasks($"/Delete /TN \"{TaskName}\" /F");
				if (code != 0) App.Log("Права администратора: задача не удалилась — schtasks " + code);
			}
			var dir = Path.GetDirectoryName(ProtectedExe)!;
			if (RunningFromProtected)
			{
				// A running exe cannot be deleted: the file, then its emptied folder go at reboot.
				MoveFileEx(ProtectedExe, null, MOVEFILE_DELAY_UNTIL_REBOOT);
				MoveFileEx(dir, null, MOVEFILE_DELAY_UNTIL_REBOOT);
			}
			else if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}
		catch (Exception ex) { App.Log("Права администратора: копия в Program Files не удалилась — " + ex.GetType().Name); }

		var home = Settings.Load().HomeExe;
		return relaunch && File.Exists(home) ? home : null;
	}

	private static int Schtasks(string args)
	{
		using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true })!;
		p.WaitForExit();
		return p.ExitCode;
	}

	private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool MoveFileEx(string from, string? to, int flags);
}
