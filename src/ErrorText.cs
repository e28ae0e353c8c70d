/*
 * Turns exceptions into a short user-facing message and a hint for the user, plus a flag saying
 * whether the cause is the target folder. For and IsFolder both walk the InnerException chain and
 * stop at the first exception that Known recognises. Known tests the checks in a fixed order, and
 * the first match wins. The dialog flag changes only the wording of the hint.
 */
using System.IO;

namespace Zahvat;

/// <summary>
/// Понятные пользователю описания ошибок вместо Exception.Message. Коды HRESULT
/// сравниваются как uint; для DXGI/D3D11 проверяется только код подсистемы.
/// </summary>
internal static class ErrorText
{
	public const string General = "Что-то пошло не так";

	private const uint AccessDenied = 0x80070005;
	private const uint DiskFull = 0x80070070;
	private const uint HandleDiskFull = 0x80070027;
	private const uint PathNotFound = 0x80070003;
	private const uint BadNetPath = 0x80070035;
	private const uint BadNetName = 0x80070043;
	private const uint Sharing = 0x80070020;
	private const uint ClipboardBusy = 0x800401D0;
	private const uint FacilityDxgi = 0x887A;
	private const uint FacilityD3D11 = 0x887C;

	/// <summary>
	/// Описание и совет для первой узнаваемой ошибки в цепочке внутренних исключений.
	/// </summary>
	public static (string Message, string Detail) For(Exception ex, bool dialog = false)
	{
		// The outer exception is tried first, then each inner one. If none matches, the generic
		// message is returned.
		for (var e = ex; e != null; e = e.InnerException)
		{
			var known = Known(e, dialog);
			if (known != null) return (known.Value.Message, known.Value.Detail);
		}
		return (General, "Попробуйте ещё раз; если повторится — напишите в поддержку.");
	}

	/// <summary>То же, что <see cref="For"/>, с префиксом <paramref name="what"/>.</summary>
	public static (string Message, string Detail) Join(string what, Exception ex, bool dialog = false)
	{
		var (message, detail) = For(ex, dialog);
		// Lowercases the first letter so the message reads as a continuation. For example, with
		// what set to "Сохранение" and "Диск заполнен", the result is "Сохранение: диск заполнен".
		// Every message that For returns is a non-empty literal.
		return ($"{what}: {char.ToLowerInvariant(message[0]) + message[1..]}", detail);
	}

	/// <summary>Ошибка связана с папкой: повторять без смены папки смысла нет.</summary>
	public static bool IsFolder(Exception ex)
	{
		for (var e = ex; e != null; e = e.InnerException)
		{
			// Only the Folder flag is used here, so the dialog wording does not matter.
			var known = Known(e);
			if (known != null) return known.Value.Folder;
		}
		return false;
	}

	private static (string Message, string Detail, bool Folder)? Known(Exception e, bool dialog = false)
	{
		var hr = (uint)e.HResult;
		// Access denied is checked before disk and path codes. An exception matching several
		// checks gets the first one's text.
		if (e is UnauthorizedAccessException || hr == AccessDenied)
			return ("Нет доступа к папке", dialog ? "Сохраните в другую папку." : "Выберите другую папку в настройках.", true);
		if (hr is DiskFull or HandleDiskFull)
			return ("Диск заполнен", dialog ? "Освободите место или сохраните в другую папку." : "Освободите место или выберите другую папку.", true);
		if (e is DirectoryNotFoundException ||
			hr is PathNotFound or BadNetPath or BadNetName)
			return ("Папка недоступна", dialog ? "Проверьте диск или сохраните в другую папку." : "Проверьте диск или выберите другую папку.", true);
		if (hr == Sharing)
			return ("Файл занят другой программой", "Закройте её или попробуйте ещё раз.", false);
		if (hr == ClipboardBusy)
			return ("Буфер обмена занят другой программой", "Попробуйте ещё раз.", false);
		// The shift keeps the high 16 bits. For example, 0x887A0005 >> 16 gives 0x887A, so every
		// DXGI or D3D11 code matches regardless of its low word.
		if (hr >> 16 is FacilityDxgi or FacilityD3D11)
			return ("Видеодрайвер не отдал кадр", "Попробуйте ещё раз.", false);
		return null;
	}
}
