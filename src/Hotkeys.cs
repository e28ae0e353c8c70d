/*
 * Registers global hotkeys on a hidden message-only window and runs their actions when WM_HOTKEY
 * arrives. For PrintScreen there is an optional second route. Raw keyboard input records each
 * PrtSc press and starts a 150 ms timer. If no hotkey message arrived meanwhile, the timer runs
 * the registered action whose modifiers match the keys held at the press. Both routes share the
 * id-keyed action and key tables and the time of the last hotkey. Everything runs on the
 * dispatcher thread that owns the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Zahvat;

/// <summary>
/// Глобальные горячие клавиши на окне только для сообщений. Если PrtSc перехватывает
/// другая программа, запасной путь через Raw Input выполняет действие сам, когда
/// горячая клавиша не пришла за 150 мс.
/// </summary>
internal sealed class Hotkeys : IDisposable
{
	[DllImport("user32.dll")] private static extern bool RegisterHotKey(nint h, int id, int mods, int vk);
	[DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);
	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool RegisterRawInputDevices(RawInputDevice[] d, int n, int size);
	[DllImport("user32.dll")] private static extern int GetRawInputData(nint h, int cmd, nint data, ref int size, int header);
	[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
	[DllImport("user32.dll")] private static extern nint GetForegroundWindow();
	[DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(nint h, out int pid);
	private const int WM_HOTKEY = 0x0312, WM_INPUT = 0x00FF, MOD_NOREPEAT = 0x4000, RIM_TYPEKEYBOARD = 1,
		RID_INPUT = 0x10000003, RIDEV_INPUTSINK = 0x00000100, VK_SNAPSHOT = 0x2C, RI_KEY_BREAK = 1,
		MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8;

	private struct RawInputDevice { public ushort UsagePage, Usage; public int Flags; public nint Target; }

	private readonly HwndSource _src;
	/// <summary>
	/// _actions and _keys are keyed by the same registration id and are filled and cleared
	/// together.
	/// </summary>
	private readonly Dictionary<int, Action> _actions = new();
	private readonly Dictionary<int, Hotkey> _keys = new();
	private int _nextId = 1;
	/// <summary>
	/// TickCount64 of the last handled WM_HOTKEY, read by the fallback timer.
	/// </summary>
	private long _lastHotkey;
	/// <summary>
	/// Set on the first PrtSc press and cleared on release, so auto-repeat presses do not start
	/// more timers.
	/// </summary>
	private bool _snapDown;

	public Hotkeys(bool keyboardFallback = false)
	{
		// A message-only window receives hotkey and raw input messages but is never shown.
		_src = new HwndSource(new HwndSourceParameters("Zahvat.Hotkeys")
		{
			ParentWindow = new nint(-3), // HWND_MESSAGE: окно только для сообщений
			Width = 0, Height = 0,
		});
		_src.AddHook(Hook);
		if (keyboardFallback) ListenKeyboard();
	}

	private nint Hook(nint hwnd, int msg, nint wp, nint lp, ref bool handled)
	{
		if (msg == WM_HOTKEY && _actions.TryGetValue(wp.ToInt32(), out var action))
		{
			handled = true;
			_lastHotkey = Environment.TickCount64;
			action();
		}
		else if (msg == WM_INPUT)
			OnRawKey(lp);
		return 0;
	}

	/// <summary>Регистрирует клавишу; false — если её уже заняла другая программа.</summary>
	public bool Add(Hotkey k, Action a)
	{
		// A missing or empty key counts as success without registering anything, so it is not
		// reported as taken.
		if (k is null || k.Key == 0) return true;
		var id = _nextId++;
		// The id is consumed even when registration fails. MOD_NOREPEAT stops a held key from
		// repeating WM_HOTKEY.
		if (!RegisterHotKey(_src.Handle, id, k.Mods | MOD_NOREPEAT, k.Key)) return false;
		_actions[id] = a;
		_keys[id] = k;
		return true;
	}

	public void Clear()
	{
		// Ids are not reused after Clear, because _nextId keeps counting.
		foreach (var id in _actions.Keys) UnregisterHotKey(_src.Handle, id);
		_actions.Clear();
		_keys.Clear();
	}

	private void ListenKeyboard()
	{
		// When Windows uses PrtSc itself, the fallback is not set up.
		if (WindowsOwnsPrintScreen()) return;
		// Usage page 1, usage 6 is the HID keyboard. RIDEV_INPUTSINK delivers input even while
		// another window is in the foreground.
		var d = new[]
		{
			new RawInputDevice { UsagePage = 0x01, Usage = 0x06, Flags = RIDEV_INPUTSINK, Target = _src.Handle },
		};
		if (!RegisterRawInputDevices(d, 1, Marshal.SizeOf<RawInputDevice>()))
			App.Log("Клавиатура: запасной путь для PrtSc не включился — " + Marshal.GetLastWin32Error());
	}

	// Нажатие PrtSc из Raw Input: если за 150 мс горячая клавиша не сработала,
	// действие с теми же модификаторами выполняется здесь.
	private void OnRawKey(nint handle)
	{
		// RAWINPUTHEADER is 24 bytes in a 64-bit process and 16 in a 32-bit one. The RAWKEYBOARD
		// data follows it.
		var header = IntPtr.Size == 8 ? 24 : 16;
		var size = 0;
		// The first call only queries the size. Anything shorter than the header plus the 16-byte
		// RAWKEYBOARD is ignored.
		if (GetRawInputData(handle, RID_INPUT, 0, ref size, header) != 0 || size < header + 16) return;
		var data = Marshal.AllocHGlobal(size);
		try
		{
			if (GetRawInputData(handle, RID_INPUT, data, ref size, header) != size) return;
			if (Marshal.ReadInt32(data) != RIM_TYPEKEYBOARD) return;
			// In RAWKEYBOARD, Flags is at offset 2 and VKey is at offset 6 after the header.
			var flags = Marshal.ReadInt16(data, header + 2);
			if ((Marshal.ReadInt16(data, header + 6) & 0xFFFF) != VK_SNAPSHOT) return;
			if ((flags & RI_KEY_BREAK) != 0) { _snapDown = false; return; }
			if (_snapDown) return;
			_snapDown = true;
			var pressed = Environment.TickCount64;
			var mods = (Down(0x11) ? MOD_CONTROL : 0) | (Down(0x10) ? MOD_SHIFT : 0) |
				(Down(0x12) ? MOD_ALT : 0) | ((Down(0x5B) || Down(0x5C)) ? MOD_WIN : 0);
			var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
			timer.Tick += (_, _) =>
			{
				timer.Stop();
				// A hotkey counts if it arrived up to 50 ms before the press. For example, with
				// the press at 10000, a hotkey at 9960 or later suppresses the fallback.
				if (_lastHotkey >= pressed - 50) return; // горячая клавиша уже сработала
				foreach (var kv in _keys)
				{
					// Modifiers must match exactly, so PrtSc held with Shift does not fire an
					// action registered for plain PrtSc.
					if (kv.Value.Key != VK_SNAPSHOT || kv.Value.Mods != mods) continue;
					if (!_actions.TryGetValue(kv.Key, out var action)) continue;
					App.Log("PrtSc: горячая клавиша не дошла (впереди " + ForegroundName() + ") — снимок по нажатию с клавиатуры");
					action();
					return;
				}
			};
			timer.Start();
		}
		finally { Marshal.FreeHGlobal(data); }
	}

	private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

	private static string ForegroundName()
	{
		try
		{
			GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
			return System.Diagnostics.Process.GetProcessById(pid).ProcessName + ".exe";
		}
		catch { return "неизвестно"; }
	}

	public static bool WindowsOwnsPrintScreen()
	{
		try
		{
			using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Keyboard");
			var v = key?.GetValue("PrintScreenKeyForSnippingEnabled");
			// An explicit registry value decides. When it is absent, builds 22621 and later count
			// as Windows owning the key. Any error counts as not owning it.
			return v is int i ? i != 0 : Environment.OSVersion.Version.Build >= 22621;
		}
		catch { return false; }
	}

	public void Dispose()
	{
		// Hotkeys are unregistered while the window handle is still valid, then the window is
		// destroyed.
		Clear();
		_src.Dispose();
	}
}
