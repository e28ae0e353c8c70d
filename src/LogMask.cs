using System.Text;

namespace Zahvat;

/// <summary>
/// Скрывает в строках журнала путь профиля пользователя: каждое вхождение заменяется на «~»,
/// если за ним не продолжается более длинное имя.
/// </summary>
internal static class LogMask
{
	public static string Apply(string line, string profile)
	{
		if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(profile)) return line;
		profile = profile.TrimEnd('\\', '/');
		// Very short values such as "C:" are skipped to avoid masking far too much.
		if (profile.Length < 3) return line;

		var sb = new StringBuilder(line.Length);
		var start = 0;
		while (true)
		{
			var at = line.IndexOf(profile, start, StringComparison.OrdinalIgnoreCase);
			if (at < 0) break;
			var end = at + profile.Length;
			if (Continues(line, end))
			{
				sb.Append(line, start, end - start);     // это другое, более длинное имя — оставляем как есть
				start = end;
				continue;
			}
			sb.Append(line, start, at - start).Append('~');
			start = end;
		}
		return sb.Append(line, start, line.Length - start).ToString();
	}

	private static bool Continues(string line, int i)
	{
		while (i < line.Length && line[i] == '.') i++;
		if (i >= line.Length) return false;
		var c = line[i];
		return char.IsLetterOrDigit(c) || c is '-' or '_' or '~';
	}
}
