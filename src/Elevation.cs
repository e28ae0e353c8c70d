/*
 * Decides whether the process runs as administrator, starts its own executable again with the
 * runas verb, and opens files or links so they do not inherit administrator rights. ShellOpen
 * checks the cached IsElevated value. When the process is elevated, it hands the request to the
 * desktop Explorer process through COM automation, which runs ShellExecute with the user's own
 * rights. If any COM step fails, it falls back to a plain launch. The two StartElevated variants
 * differ only in whether they wait for the child process and check its exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zahvat;

/// <summary>
/// Права администратора: проверка, перезапуск с подъёмом прав и открытие файлов
/// и ссылок с правами пользователя через оболочку рабочего стола.
/// </summary>
internal static class Elevation
{
	/// <summary>
	/// Cached result of the role check. Null means not yet checked. It is filled once and never
	/// reset, so a failed check stays false for the life of the process.
	/// </summary>
	private static bool? _elevated;

	public static bool IsElevated
	{
		get
		{
			if (_elevated == null)
			{
				try
				{
					using var id = WindowsIdentity.GetCurrent();
					_elevated = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
				}
				catch
				{
					// Any failure of the identity or role check is treated as not elevated, so
					// callers take the normal launch path.
					_elevated = false;
				}
			}
			return _elevated.Value;
		}
	}

	public static void ShellOpen(string target, string args = null)
	{
		if (!IsElevated)
		{
			// Not elevated: an ordinary shell launch already runs with the user's rights.
			var si = new ProcessStartInfo(target) { UseShellExecute = true };
			if (args != null) si.Arguments = args;
			Process.Start(si);
			return;
		}
		// С правами администратора открываем через оболочку рабочего стола, чтобы программа
		// запустилась с правами пользователя; при неудаче — запасной путь.
		AllowSetForegroundWindow(-1);
		// Foreground permission is granted before Execute so the window that Explorer opens is
		// allowed to come to the front.
		try
		{
			DesktopShell.Execute(target, args);
		}
		catch (Exception e)
		{
			App.Log("Открытие без прав администратора через проводник не вышло: " + e.GetType().Name);
			// Without arguments, the target is passed quoted to explorer.exe, which opens it
			// outside this process. With arguments, it is launched directly from this elevated
			// process.
			if (args == null)
				Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = false });
			else
				Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, Arguments = args });
		}
	}

	/// <summary>
	/// Запускает эту же программу с правами администратора, не дожидаясь её завершения.
	/// </summary>
	public static bool StartElevated(string args)
	{
		try
		{
			// The runas verb only works through the shell, so UseShellExecute must be true. No
			// WorkingDirectory is set.
			var psi = new ProcessStartInfo(System.Environment.ProcessPath, args) { UseShellExecute = true, Verb = "runas" };
			Process.Start(psi);
			return true;
		}
		catch (Win32Exception e)
		{
			// Only Win32Exception is caught. Code 1223 is logged as the user refusing the prompt,
			// and any other code is logged by number. Exceptions of other types reach the caller.
			App.Log("Права администратора: " + (e.NativeErrorCode == 1223 ? "в разрешении отказано" : "не запустилось — " + e.NativeErrorCode));
			return false;
		}
	}

	/// <summary>
	/// Запускает эту же программу с правами администратора и ждёт её успешного завершения
	/// не дольше <paramref name="ms"/> миллисекунд.
	/// </summary>
	public static bool StartElevatedWait(string args, int ms)
	{
		try
		{
			var psi = new ProcessStartInfo(System.Environment.ProcessPath, args) { UseShellExecute = true, Verb = "runas" };
			using var p = Process.Start(psi);
			// Returns true only if the process started, exited within ms, and returned exit code
			// 0. On timeout it returns false, and the child keeps running after the Process object
			// is disposed.
			return p != null && p.WaitForExit(ms) && p.ExitCode == 0;
		}
		catch (Win32Exception e)
		{
			App.Log("Права администратора: " + (e.NativeErrorCode == 1223 ? "в разрешении отказано" : "не запустилось — " + e.NativeErrorCode));
			return false;
		}
	}

	[DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);

	/// <summary>
	/// Открытие через Shell.Application проводника: окно рабочего стола берётся из ShellWindows,
	/// у его активного представления запрашивается объект автоматизации, и ShellExecute
	/// выполняется в процессе проводника с его правами.
	/// </summary>
	private static class DesktopShell
	{
		private static readonly Guid ClsidShellWindows = new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
		private static readonly Guid SidTopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
		private static readonly Guid IidShellBrowser = new Guid("000214E2-0000-0000-C000-000000000046");
		private static readonly Guid IidDispatch = new Guid("00020400-0000-0000-C000-000000000046");

		public static void Execute(string file, string args)
		{
			// Walks ShellWindows to find the desktop window, queries its top-level browser, takes
			// the active view, and then takes the view background's dispatch object. That object's
			// Application exposes ShellExecute, which runs inside Explorer.
			dynamic windows = System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(ClsidShellWindows, true));
			object hwnd = CsidlDesktop, msg = null;
			int idx = 0;
			// The desktop window is found by CSIDL and class rather than by a window handle. The
			// returned dispatch object is cast straight to IServiceProvider.
			var provider = (IServiceProvider)(object)windows.FindWindowSW(ref hwnd, ref msg, SwcDesktop, ref idx, SwfoNeedDispatch);
			Guid sid = SidTopLevelBrowser, iid = IidShellBrowser;
			object unk;
			// Each HRESULT is turned into an exception, so any failure reaches the catch in
			// ShellOpen and triggers the fallback.
			Marshal.ThrowExceptionForHR(provider.QueryService(ref sid, ref iid, out unk));
			var browser = (IShellBrowser)unk;
			IShellView view;
			Marshal.ThrowExceptionForHR(browser.QueryActiveShellView(out view));
			Guid diid = IidDispatch;
			object disp;
			Marshal.ThrowExceptionForHR(view.GetItemObject(SvgioBackground, ref diid, out disp));
			var app = ((dynamic)disp).Application;
			app.ShellExecute(file, args ?? "", "", "open", SwShowNormal);
		}

		[System.Runtime.InteropServices.ComImport]
		[System.Runtime.InteropServices.Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
		[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
		private interface IServiceProvider
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
			int QueryService(ref Guid service, ref Guid riid, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out object obj);
		}

		/// <summary>
		/// The placeholder methods exist only to fill vtable slots in order, so
		/// QueryActiveShellView maps to the right slot. They must not be reordered, removed or
		/// called.
		/// </summary>
		[System.Runtime.InteropServices.ComImport]
		[System.Runtime.InteropServices.Guid("000214E2-0000-0000-C000-000000000046")]
		[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellBrowser
		{
			void GetWindow();
			void ContextSensitiveHelp();
			void InsertMenusSB();
			void SetMenuSB();
			void RemoveMenusSB();
			void SetStatusTextSB();
			void EnableModelessSB();
			void TranslateAcceleratorSB();
			void BrowseObject();
			void GetViewStateStream();
			void GetControlWindow();
			void SendControlMsg();
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
			int QueryActiveShellView([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out IShellView view);
		}

		/// <summary>
		/// Same slot rule as IShellBrowser: the methods before GetItemObject only position it in
		/// the vtable.
		/// </summary>
		[System.Runtime.InteropServices.ComImport]
		[System.Runtime.InteropServices.Guid("000214E3-0000-0000-C000-000000000046")]
		[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellView
		{
			void GetWindow();
			void ContextSensitiveHelp();
			void TranslateAccelerator();
			void EnableModeless();
			void UIActivate();
			void Refresh();
			void CreateViewWindow();
			void DestroyViewWindow();
			void GetCurrentInfo();
			void AddPropertySheetPages();
			void SaveViewState();
			void SelectItem();
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
			int GetItemObject(uint item, ref Guid riid, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out object obj);
		}

		private const int CsidlDesktop = 0;
		private const int SwcDesktop = 8;
		private const int SwfoNeedDispatch = 1;
		private const int SvgioBackground = 0;
		private const int SwShowNormal = 1;
	}
}
