using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Zahvat.Licensing;

/// <summary>
/// Лицензия в license.json в каталоге программы: подписанный конверт и отметки
/// lastSeen (последнее «сейчас») и lastTry (последняя перепроверка).
/// Часы, переведённые назад, срок не продлевают: «сейчас» не бывает раньше lastSeen.</summary>
internal sealed class LicenseManager
{
	private readonly string _path;
	private readonly string _fp;
	private readonly LicenseClient _client;
	private readonly Func<DateTime> _clock;
	private readonly Action<string> _log;
	private LicenseEnvelope? _env;

	// Открытые ключи подписи для проверки лицензии (kid → SPKI, base64).
	// <c>null</c> — берутся <see cref="LicenseCore.PublicKeys"/>.
	private readonly IReadOnlyDictionary<string, string>? _keys;

	public LicenseManager(string dir, string fingerprint, LicenseClient client,
		Func<DateTime>? utcClock = null, Action<string>? log = null,
		IReadOnlyDictionary<string, string>? publicKeys = null)
	{
		_path = Path.Combine(dir, "license.json");
		_fp = fingerprint;
		_client = client;
		_clock = utcClock ?? (() => DateTime.UtcNow);
		_log = log ?? (_ => { });
		_keys = publicKeys;
	}

	public LicenseState State { get; private set; }
	public LicenseData? Current { get; private set; }
	public string? Problem { get; private set; }

	/// <summary>Полный ключ, который известен этой установке.</summary>
	public string? KnownKey { get; private set; }
	public bool IsActive => State == LicenseState.Active;

	/// <summary>Наибольшее «сейчас», которое видела программа.</summary>
	private DateTime _lastSeen = DateTime.MinValue;

	/// <summary>Время последней перепроверки на сервере.</summary>
	private DateTime _lastTry = DateTime.MinValue;

	/// <summary>«Сейчас» для решений: не раньше lastSeen и не раньше выдачи текущей лицензии.</summary>
	private DateTime Now
	{
		get
		{
			// Now is clamped to lastSeen and to IssuedAt. Setting the clock back therefore neither
			// extends the licence nor reopens a finished refresh window.
			var t = _clock();
			if (_lastSeen > t) t = _lastSeen;
			if (Current != null && Current.IssuedAt > t) t = Current.IssuedAt;
			return t;
		}
	}

	/// <summary>Читает кэш с диска и сразу проверяет подпись, отпечаток и срок.</summary>
	public void Load()
	{
		_env = null;
		Current = null;
		KnownKey = null;
		Problem = null;
		State = LicenseState.None;
		try
		{
			if (!File.Exists(_path)) return;
			using var doc = JsonDocument.Parse(File.ReadAllBytes(_path));
			var root = doc.RootElement;
			// Timestamps are read before the licence. They still apply when the licence part is
			// missing or fails its check.
			if (root.TryGetProperty("lastSeen", out var seen) && seen.TryGetDateTime(out var ls)) _lastSeen = ls.ToUniversalTime();
			if (root.TryGetProperty("lastTry", out var tried) && tried.TryGetDateTime(out var lt)) _lastTry = lt.ToUniversalTime();
			if (!root.TryGetProperty("license", out var le)) return;
			var env = LicenseEnvelope.FromJson(le);
			var data = LicenseCore.Verify(env, _keys);
			if (data == null) { _log("Лицензия: файл не прошёл проверку подписи"); return; }
			_env = env;
			Current = data;
			KnownKey = data.Key;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			_log("Лицензия: файл не читается — " + ex.Message);
			return;
		}
		// Evaluate and Touch run only when the file was read without an exception; a file that
		// simply lacks a licence still reaches them.
		Evaluate();
		Touch();
	}

	/// <summary>Сравнивает выдачу с данными этого компьютера и сроком — без сети.</summary>
	public void Evaluate()
	{
		// Revoked sticks until Accept succeeds. Evaluate does not bring it back to life.
		if (Current == null || State == LicenseState.Revoked) return;
		if (!string.Equals(Current.Fingerprint, _fp, StringComparison.Ordinal))
		{
			State = LicenseState.OtherPc;
			Problem = "Этот файл лицензии — с другого компьютера. Один ключ работает на одном компьютере:"
				+ " чтобы перенести его сюда, напишите в поддержку на valvavex.ru и приложите ключ.";
			return;
		}
		if (Now >= Current.ExpiresAt)
		{
			State = LicenseState.Expired;
			Problem = "Захват давно не проверял ключ. Подключитесь к интернету и нажмите «Активировать» — это займёт секунду.";
			return;
		}
		State = LicenseState.Active;
		Problem = null;
	}

	/// <summary>Запоминает «сейчас» на диск, не чаще раза в час.</summary>
	public void Touch()
	{
		var t = Now;
		// Writes happen at most once an hour. Between writes, a clock moved back can win up to an
		// hour.
		if (t - _lastSeen < TimeSpan.FromHours(1)) return;
		_lastSeen = t;
		Save();
	}

	private void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			// The file is written to a temp file and then moved over the real one. A crash
			// mid-write leaves the old file intact.
			string tmp = _path + ".tmp";
			using (var fs = File.Create(tmp))
			using (var w = new Utf8JsonWriter(fs, new JsonWriterOptions { Indented = true }))
			{
				w.WriteStartObject();
				if (_env != null) { w.WritePropertyName("license"); _env.Write(w); }
				w.WriteString("lastSeen", _lastSeen.ToUniversalTime());
				if (_lastTry != DateTime.MinValue) w.WriteString("lastTry", _lastTry.ToUniversalTime());
				w.WriteEndObject();
			}
			File.Move(tmp, _path, true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			_log("Лицензия: не удалось записать файл — " + ex.Message);
		}
	}

	/// <summary>Активация по ключу — и стартовая, и заменяющая кэш при смене отпечатка или просрочке.</summary>
	public async Task<ActivationResult> ActivateAsync(string input)
	{
		var key = LicenseCore.NormalizeKey(input);
		if (key == null)
			return new ActivationResult
			{
				Error = ActivationError.Rejected, Code = "bad_key_format",
				Message = string.IsNullOrWhiteSpace(input)
					? "Введите ключ — он пришёл после покупки на valvavex.ru."
					: "Ключ набран с ошибкой. Проверьте буквы и цифры — ключ пришёл после покупки."
			};
		var res = await _client.ActivateAsync(key, _fp);
		_log("Лицензия: активация " + LicenseCore.ShortKey(key) + " — " + (res.Ok ? "да" : res.Code ?? res.Error.ToString()));
		if (!res.Ok) return res;
		// A successful HTTP answer is still refused unless the signature, key and fingerprint all
		// match this request.
		if (!Accept(res.License!, key))
			return new ActivationResult { Error = ActivationError.Retry,
				Message = "Сервер прислал лицензию, которую не удалось проверить. Попробуйте позже или напишите в поддержку." };
		return res;
	}

	/// <summary>Пора перепроверить: наступил refreshAfter и с прошлой попытки прошло не меньше RetryEvery.</summary>
	public bool RefreshDue
	{
		get
		{
			if (Current == null || State is LicenseState.OtherPc or LicenseState.Revoked) return false;
			var t = Now;
			return t >= Current.RefreshAfter && t - _lastTry >= RetryEvery;
		}
	}

	private static readonly TimeSpan RetryEvery = TimeSpan.FromHours(6);

	/// <summary>Запрос на перепроверку. Rejected означает отзыв и снятие лицензии; сеть и повторная попытка ничего не делают.</summary>
	public async Task<ActivationResult?> RefreshAsync()
	{
		if (Current == null) return null;
		var key = Current.Key!;
		// The attempt is stored before the request. A crash or hang still counts toward
		// RetryEvery, so the server is not hammered.
		_lastTry = _clock();
		Save();
		var res = await _client.ActivateAsync(key, _fp);
		_log("Лицензия: перепроверка " + LicenseCore.ShortKey(key) + " — " + (res.Ok ? "да" : res.Code ?? res.Error.ToString()));
		if (res.Ok)
		{
			if (!Accept(res.License!, key))
				_log("Лицензия: ответ сервера не прошёл проверку");
		}
		else if (res.Error == ActivationError.Rejected)
		{
			_env = null; Current = null;
			State = LicenseState.Revoked;
			Problem = res.Message;
			// After key_blocked the key is forgotten. For other refusals it is kept so the user
			// can resend it.
			KnownKey = res.Code == "key_blocked" ? null : key;
			Save();
		}
		return res;
	}

	/// <summary>Дней до конца текущей выдачи.</summary>
	public int DaysLeft => Current == null ? 0 : Math.Max(0, (int)Math.Floor((Current.ExpiresAt - Now).TotalDays));

	/// <summary>Принимает конверт после проверки подписи, ключа и отпечатка и записывает его на диск.</summary>
	private bool Accept(LicenseEnvelope env, string key)
	{
		var data = LicenseCore.Verify(env, _keys);
		if (data == null || data.Key != key || data.Fingerprint != _fp) return false;
		_env = env;
		Current = data;
		KnownKey = key;
		State = LicenseState.Active;
		Problem = null;
		// Setting lastSeen to the issue time keeps Now from running ahead of a fresh licence.
		_lastSeen = data.IssuedAt;
		// Успех сбрасывает отметку последней попытки.
		_lastTry = DateTime.MinValue;
		Evaluate();
		Save();
		return true;
	}
}
