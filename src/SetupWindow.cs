/*
 * Builds an install or uninstall dialog entirely in code, with no markup. The mode picks a builder
 * that fills the panel with heading lines and check boxes, and the constructor then appends the
 * note and the action button. A click reads the check boxes, runs the work through Task.Run and
 * receives a single string back, where null means success. Busy, Fail and Done toggle a shared
 * Closing guard: Busy adds it, and Fail or Done must remove it before the window can close.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace Zahvat;

/// <summary>Мастер установки и удаления; с его закрытием программа завершается.</summary>
internal sealed class SetupWindow : Window
{
	public enum Mode { Install, Uninstall }

	private readonly StackPanel _panel = new() { Margin = new Thickness(24), Width = 380 };
	private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
	private readonly WpfButton _go = new() { Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsDefault = true };

	public SetupWindow(Mode mode)
	{
		Title = App.Title;
		FontFamily = FontStore.Manrope;
		SizeToContent = SizeToContent.WidthAndHeight;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Content = _panel;
		// The builders run before the note and button are added, so those two always end up at the
		// bottom of the panel.
		if (mode == Mode.Install) BuildInstall(); else BuildUninstall();
		_panel.Children.Add(_note);
		_panel.Children.Add(_go);
	}

	private void BuildInstall()
	{
		var installed = Install.InstalledVersion();
		Line(installed is null ? "Установить «Захват»" : "Обновить «Захват»", 18, FontWeights.SemiBold);
		Line(installed is null
			? "Программа встанет в вашу папку программ, ярлык — в «Пуск». Права администратора не нужны."
			: $"Установлена версия {installed} — её заменит эта. Настройки сохранятся.", 13, FontWeights.Normal);
		// On a fresh install the desktop shortcut is on by default. On an update it mirrors
		// whether a desktop link already exists.
		var desktop = Check("Ярлык на рабочем столе", installed is null || Install.HasDesktopLink());
		var autostart = Check("Запускать вместе с Windows", true);
		_go.Content = "Установить";
		_go.Click += async (_, _) =>
		{
			// The check box states are read here, on the UI thread, because the Task.Run lambda
			// below cannot touch WPF controls.
			bool d = desktop.IsChecked == true, a = autostart.IsChecked == true;
			Busy("Устанавливаю…");
			// The worker returns null on success or a ready-made message on failure, so one
			// awaited value carries both outcomes.
			var error = await Task.Run(() =>
			{
				// If the running copy cannot be made to quit, installation is not attempted at all
				// and the user is asked to exit it by hand.
				if (!Install.QuitRunning(10000))
					return "«Захват» не закрылся сам. Закройте его (значок в трее → «Выход») и нажмите «Установить» ещё раз.";
				try { Install.DoInstall(d, a); return null; }
				catch (Exception ex)
				{
					App.Log("Установка: " + ex);
					var (message, detail) = ErrorText.Join("Установка не удалась", ex);
					return message + ". " + detail;
				}
			});
			if (error != null) { Fail(error); return; }
			// A failed launch of the newly installed program is only logged. The install still
			// counts as successful and the window closes.
			try { Process.Start(new ProcessStartInfo(Install.InstallExe) { UseShellExecute = true }); }
			catch (Exception ex) { App.Log("Установка: установленный «Захват» не запустился — " + ex.GetType().Name); }
			Done();
		};
	}

	private void BuildUninstall()
	{
		Line("Удалить «Захват»", 18, FontWeights.SemiBold);
		Line("Уберутся программа, ярлыки, автозапуск и строка в «Приложениях и возможностях».", 13, FontWeights.Normal);
		var settings = Check("Удалить и настройки (ключ, журнал)", false);
		_go.Content = "Удалить";
		_go.Click += async (_, _) =>
		{
			var remove = settings.IsChecked == true;
			Busy("Удаляю…");
			var error = await Task.Run(() =>
			{
				try { return Install.DoUninstall(remove); }
				catch (Exception ex)
				{
					App.Log("Удаление: " + ex);
					var (message, detail) = ErrorText.Join("Удаление не удалось", ex);
					return message + ". " + detail;
				}
			});
			if (error != null) { Fail(error); return; }
			// Cleanup starts only after DoUninstall returned null. A failure goes back to Fail so
			// the user can retry.
			Install.StartCleanup();
			Done();
		};
	}

	private void Line(string text, double size, FontWeight weight)
		=> _panel.Children.Add(new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

	private WpfCheckBox Check(string text, bool on)
	{
		var cb = new WpfCheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 6, 0, 0) };
		_panel.Children.Add(cb);
		return cb;
	}

	/// <summary>Пока идёт работа — кнопка и галки недоступны, окно не закрыть.</summary>
	private void Busy(string text)
	{
		_panel.IsEnabled = false;
		_note.Text = text;
		_note.Visibility = Visibility.Visible;
		// The panel stays disabled until Fail or Done, so the button cannot be clicked twice. That
		// means Hold is added at most once and each single -= fully removes it.
		Closing += Hold;
	}

	/// <summary>Текст ошибки и повтор той же кнопкой.</summary>
	private void Fail(string text)
	{
		Closing -= Hold;
		_panel.IsEnabled = true;
		_note.Text = text;
	}

	private void Done()
	{
		Closing -= Hold;
		Close();
	}

	/// <summary>
	/// Cancels every close attempt, including the title-bar close button, while it is attached.
	/// </summary>
	private static void Hold(object? sender, System.ComponentModel.CancelEventArgs e) => e.Cancel = true;
}
