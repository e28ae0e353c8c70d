using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Zahvat;

/// <summary>
/// Точка входа: разбор аргументов, одна копия на пользователя, журнал — за <see cref="Log"/>.
/// </summary>
public static class App
{
	public const string Version = "1.0.1";
	public const string Title = "Захват";          // одно название для продукта и окон

	// ---------- один процесс на пользователя ----------

	// Имя мьютекса и сигналов для связи копий между собой.
	internal const string SingleName = "Zahvat-by-brivelor";
	private const string ShowEvent = "Zahvat-by-brivelor-show";   // «текущей копии — открой свои окна»
	internal const string QuitEvent = "Zahvat-by-brivelor-quit";  // «закройся по просьбе установки/удаления»

	// ---------- входная точка ----------

	[STAThread]
	public static void Main(string[] args)
	{
		bool Has(string f) => args.Any(a => a.Equals(f, StringComparison.OrdinalIgnoreCase));
		// Anything that does not start with "--" counts as the path, so the path may come before
		// or after the flags.
		var file = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));   // путь — первый не-флаг: «программа.exe ПУТЬ --ask» тоже работает
		if (file is not null)
		{
			// An invalid path is dropped and the launch goes on as if no file was given.
			try { file = Path.GetFullPath(file); }   // «test.png» → полный путь: так его понимают и другие копии
			catch { file = null; }
		}

		// Запуск просмотра по ассоциации или из «Открыть с помощью»

		if (Has("--viewer"))
		{
			RunViewerOnly(file, Has("--ask"));   // ассоциация вызывает программу тихо; спрашивает — только ручной «Открыть с помощью»
			return;
		}

		// Настройка и снятие режима администратора — отдельные запуски с правами
		if (Has("--admin-setup"))
		{
			Environment.ExitCode = AdminSetup.Setup(Has("--show"));
			return;
		}
		if (Has("--admin-remove"))
		{
			Environment.ExitCode = AdminSetup.RemoveElevated();
			return;
		}
		if (Has("--admin-uninstall"))
		{
			Environment.ExitCode = AdminSetup.RemoveForUninstall();
			return;
		}

		// Удаление: --uninstall — мастер удаления; --uninstall-cleanup — уборка второй копией
		if (Has("--uninstall"))
		{
			Install.RunUninstall();
			return;
		}
		if (Has("--uninstall-cleanup"))
		{
			Install.Cleanup(args);
			return;
		}

		// Первый запуск не из папки установки (рабочий стол, «Загрузки») — предлагаем установить

		if (file is null && args.Length == 0 && Install.ShouldOffer())
		{
			Install.RunInstaller();
			return;
		}

		// Обычный запуск: работает одна копия
		// «--after» — перезапуск: ждём, пока закроется прежняя копия

		bool after = Has("--after");
		var (mutex, owner, onSystem) = TakeSingle(after ? 15000 : 0);
		using (mutex)
		{
			if (!owner)
			{
				// Вторичный запуск
				if (onSystem) { if (file is not null) RunViewerOnly(file, false); else RunNote(); return; }
				// If the show event does not exist yet, nothing is sent and only the failure type
				// is logged.
				if (file is null) { SignalShow(); return; }                  // без файла — текущая копия покажет настройки
				if (!OpenPipe.Send(file)) RunViewerOnly(file, false);        // файл — текущей копии; не вышло — откроем сами
				return;
			}

			bool refused = false;   // хотели права администратора, а Windows не дала — скажем об этом
			// Settings are loaded only when not elevated and not a restart, so an elevated or
			// restarted copy never starts elevation again and cannot loop.
			var settings = Elevation.IsElevated || after ? null : Settings.Load();
			// уже с правами или перезапуск — режим администратора не переключаем

			if (settings is { RunAsAdmin: true })
			{
				if (file is not null)
				{
					// Файл просто показываем в отдельном окне просмотра
					mutex.Dispose();   // освободить мьютекс до показа файла
					RunViewerOnly(file, false);
					return;
				}
				if (Has("--tray"))
				{
					// Фоновый запуск, а задача администратора уже есть — она и запустит программу
					if (AdminSetup.TaskExists()) return;
				}
				settings.HomeExe = Environment.ProcessPath;   // путь к exe этой копии запоминаем в настройках
				settings.Save();
				// If the elevated launch starts, this copy exits and the elevated one runs; on
				// failure it goes on without rights and shows a note.
				if (Elevation.StartElevated("--admin-setup --show")) return;
				refused = true;   // запуск с правами не удался
			}

			using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);
			using var quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEvent);
			// With explicit shutdown the copy keeps running in the tray after every window is
			// closed; only the quit event ends it.
			var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
			CatchErrors(app);
			var ctl = new Controller(app);
			// сигнал «покажи настройки» от вторых копий — и «закройся» из установки/удаления
			ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) => app.Dispatcher.BeginInvoke(ctl.ShowSettings), null, -1, false);
			// The last argument is true, so the quit wait fires only once; the show wait stays
			// registered for repeated requests.
			ThreadPool.RegisterWaitForSingleObject(quitEvent, (_, _) => app.Dispatcher.BeginInvoke(() => { Log("Закрываюсь по просьбе установки или удаления"); app.Shutdown(); }), null, -1, true);
			OpenPipe.Listen(path => app.Dispatcher.BeginInvoke(() => ctl.OpenViewer(path, false)));   // файлы от вторых копий открываем в потоке интерфейса

			bool tray = Has("--tray") && !Has("--show");   // «--show» перекрывает тихий запуск в трей
			app.Startup += (_, _) =>
			{
				ctl.Start();
				if (file is not null) ctl.OpenViewer(file, false);      // на вход — просмотр скриншота
				else if (!tray || !ctl.LicenseActive) ctl.ShowSettings();   // без скриншота — настройки
				if (refused) Toast.Show("Работаю без прав администратора", "Windows не дала права — окна, открытые от имени администратора, снять не получится. Остальное работает.", null, null, true, false, false, null, null);
			};
			app.Run();
		}
	}

	/// <summary>
	/// Захватить мьютекс «одна копия». Если он занят, ждём закрытия прежней копии до <paramref name="waitMs"/>.
	/// Если мьютекс недоступен («Нет доступа»), значит копия работает под другой учётной записью — об этом сообщает onSystem.
	/// </summary>
	private static (Mutex? mutex, bool owner, bool onSystem) TakeSingle(int waitMs)
	{
		// Повторяем попытки каждые 150 мс, пока не выйдет время ожидания
		var sw = Stopwatch.StartNew();
		while (true)
		{
			var onSystem = false;
			try
			{
				// initiallyOwned is true, so when the mutex already exists the handle does not own
				// it; disposing it and retrying every 150 ms lets a restart wait for the old copy
				// to release it.
				var mutex = new Mutex(true, SingleName, out var created);
				// With waitMs 0 the first attempt returns at once, so an ordinary second launch
				// never waits; with --after it keeps trying for up to 15000 ms.
				if (created || sw.ElapsedMilliseconds >= waitMs) return (mutex, created, false);
				mutex.Dispose();
			}
			catch (UnauthorizedAccessException) { onSystem = true; }
			// An access-denied mutex means the running copy belongs to another account, so the
			// caller must not try the show event or the pipe.
			if (sw.ElapsedMilliseconds >= waitMs) return (null, false, onSystem);
			Thread.Sleep(150);
		}
	}

	/// <summary>Второй запуск без файла — попросить уже работающую копию показать настройки.</summary>
	private static void SignalShow()
	{
		try
		{
			if (EventWaitHandle.TryOpenExisting(ShowEvent, out var h)) using (h) h.Set();
		}
		catch (Exception ex)
		{
			Log("Второй запуск: окно не позвать — " + ex.GetType().Name);
		}
	}

	/// <summary>Глобальный обработчик: ошибка в интерфейсе — в журнал и в уведомление; программа не закрывается</summary>
	private static void CatchErrors(Application app) => app.DispatcherUnhandledException += (_, e) =>
	{
		Log("Сбой: " + e.Exception);   // пути маскирует сам журнал
		var (title, body) = ErrorText.For(e.Exception, false);
		Toast.Show(title, body, null, null, false, false, true, null, null);
		// Marking the error handled keeps the copy running after a UI fault.
		e.Handled = true;
	};

	// ---------- режим одного окна просмотра ----------

	private static void RunViewerOnly(string? file, bool ask)
	{
		var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
		CatchErrors(app);
		var ctl = new Controller(app);
		app.Startup += (_, _) =>
		{
			ctl.StartViewerOnly();
			ctl.OpenViewer(file, ask);
		};
		app.Run();
	}

	/// <summary>Второй запуск, когда «Захват» уже работает с правами администратора: короткое уведомление и всё</summary>
	private static void RunNote()
	{
		var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
		app.Startup += (_, _) => Toast.Show("«Захват» уже работает с правами администратора", "Настройки — по значку «Захвата» в трее.", null, null, false, false, false, null, null);
		app.Run();
	}

	// ---------- журнал ----------

	/// <summary>Запись строки в журнал; пути пользователя маскируются</summary>
	public static void Log(string line)
	{
		try
		{
			Directory.CreateDirectory(Settings.Dir);
			var file = Path.Combine(Settings.Dir, "log.txt");
			// Once the log passes 512 KB it is deleted and started fresh rather than trimmed.
			if (File.Exists(file) && new FileInfo(file).Length > 512 * 1024) File.Delete(file);   // небольшой — не растёт бесконечно
			// The user profile path is masked in every line, including exception text.
			File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {LogMask.Apply(line, Profile)}{Environment.NewLine}");
		}
		catch { /* сбой журнала не должен мешать программе */ }
	}

	private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
}
