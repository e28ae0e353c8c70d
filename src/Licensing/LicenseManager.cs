using System.IO;

namespace Zahvat.Licensing;

/// <summary>
/// Состояние лицензии на этом компьютере.
/// </summary>
internal enum LicenseState
{
    None,
    Active,
    Expired,
    OtherPc,
    Revoked,
    /// <summary>Идёт пробный период.</summary>
    Trial,
    /// <summary>Пробный период закончился.</summary>
    TrialEnded,
}

/// <summary>
/// Holds licence and trial state for one machine fingerprint, kept in license.json with a second
/// copy of the trial start in ITrialMark. Evaluate derives State from these fields, and only Load
/// clears Revoked.
/// </summary>
internal sealed class LicenseManager
{
    private readonly string _path;
    private readonly string _fp;
    private readonly LicenseClient _client;
    private readonly Func<DateTime> _clock;
    private readonly Action<string> _log;
    private readonly IReadOnlyDictionary<string, string>? _keys;
    private readonly ITrialMark? _mark;

    private LicenseEnvelope? _env;
    private LicenseEnvelope? _trialEnv;
    private DateTime? _markStart;        //копия начала пробы из реестра, прочитанная при загрузке
    private DateTime _lastSeen = DateTime.MinValue;
    private DateTime _lastTry = DateTime.MinValue;
    private DateTime _trialLocal = DateTime.MinValue;   //когда пробный период начали на этом ПК — запасная копия, если ответ сервера не дошёл

    public LicenseState State { get; private set; }
    public LicenseData? Current { get; private set; }
    /// <summary>Пробный период, подпись которого проверена.</summary>
    public TrialData? Trial { get; private set; }
    public string? Problem { get; private set; }
    /// <summary>Последний известный ключ. Подставляется в форму активации.</summary>
    public string? KnownKey { get; private set; }
    public bool IsActive => State == LicenseState.Active;
    /// <summary>Работа доступна только при действующей лицензии или во время пробного периода.</summary>
    public bool CanWork => State is LicenseState.Active or LicenseState.Trial;

    public LicenseManager(string dir, string fingerprint, LicenseClient client,
        Func<DateTime>? utcClock = null, Action<string>? log = null, IReadOnlyDictionary<string, string>? publicKeys = null,
        ITrialMark? trialMark = null)
    {
        _path = Path.Combine(dir, "license.json");
        _fp = fingerprint;
        _client = client;
        _clock = utcClock ?? (() => DateTime.UtcNow);
        _log = log ?? (_ => { });
        _keys = publicKeys;
        _mark = trialMark;
    }

    /// <summary>
    /// Часы не двигаем назад, даже если системное время откатили.
    /// Весь срок проверяется от этого, а не от DateTime.UtcNow напрямую.
    /// </summary>
    private DateTime Now
    {
        get
        {
            var now = _clock();
            // Now never goes below the last saved time: if the clock reads 10:00 and _lastSeen is
            // 12:00, Now is 12:00, so rolling the clock back gives no time back to a trial or
            // licence.
            if (_lastSeen > now) now = _lastSeen;
            // Signed issue times also set a lower bound, because a server token cannot have been
            // issued in the future.
            if (Current is not null && Current.IssuedAt > now) now = Current.IssuedAt;
            if (Trial is not null && Trial.IssuedAt > now) now = Trial.IssuedAt;
            return now;
        }
    }

    /// <summary>Начало пробного периода — самая ранняя из сохранённых дат.</summary>
    public DateTime? TrialStart
    {
        get
        {
            DateTime? start = Trial?.StartedAt;
            // The earliest of the three copies wins, so deleting license.json or the registry
            // value alone does not restart the trial.
            if (_trialLocal != DateTime.MinValue && (start is null || _trialLocal < start)) start = _trialLocal;
            if (_markStart is { } reg && (start is null || reg < start)) start = reg;
            return start;
        }
    }
    /// <summary>
    /// The length comes from the signed trial if there is one, otherwise from
    /// LicenseCore.TrialLength. It is applied to the earliest start: a local start on day 1 and a
    /// signed trial from day 3 to day 10 end on day 8.
    /// </summary>
    public DateTime TrialEnds => (TrialStart ?? Now) + (Trial is not null ? Trial.ExpiresAt - Trial.StartedAt : LicenseCore.TrialLength);
    public TimeSpan TrialLeft => TrialStart is not null && Now < TrialEnds ? TrialEnds - Now : TimeSpan.Zero;

    /// <summary>Нужна подписанная проба от сервера: проба начата, а ответа ещё нет.</summary>
    public bool TrialSyncDue => Current is null && State != LicenseState.Revoked && TrialStart is not null && Trial is null;

    /// <summary>
    /// Начинает пробный период, если ключа нет, проба ещё не начиналась и лицензия не отозвана.
    /// Дата начала сохраняется в license.json и копией через ITrialMark.
    /// </summary>
    public void BeginTrial()
    {
        if (Current is not null || TrialStart is not null || State == LicenseState.Revoked) return;   //есть ключ / проба уже начата / отозвана
        _trialLocal = Now;
        // This is set even if the registry write fails, so TrialStart is not null for the rest of
        // this session.
        _markStart = _trialLocal;
        // A registry failure is only logged, and the trial still starts from the copy in the file.
        try { _mark?.Write(_trialLocal); }
        catch (Exception e) { _log($"Пробный период: копия даты не записана — {e.GetType().Name}"); }
        _lastSeen = _trialLocal;
        Save();
        Evaluate();
        _log($"Пробный период: начат {_trialLocal:u}, до {TrialEnds:u}");
    }

    /// <summary>
    /// Берёт у сервера подписанную пробу и сохраняет её, если ключа ещё нет.
    /// </summary>
    public async Task<ActivationResult> SyncTrialAsync()
    {
        var res = await _client.TrialAsync(_fp);
        _log($"Пробный период: ответ сервера — {(res.Ok ? "да" : res.Code ?? res.Error.ToString())}");
        // Once a key is present the signed trial is not stored, because the licence takes
        // precedence.
        if (!res.Ok || Current is not null) return res;   //ошибка / уже есть ключ
        var trial = LicenseCore.VerifyTrial(res.License, _keys);
        // A trial with a valid signature but issued to another fingerprint is refused.
        if (trial is null || trial.Fingerprint != _fp)
        {
            _log("Пробный период: ответ сервера не прошёл проверку");
            return res;
        }
        _trialEnv = res.License;
        Trial = trial;
        _lastSeen = trial.IssuedAt;
        Save();
        Evaluate();
        _log($"Пробный период: с {TrialStart:u} до {TrialEnds:u} — {State}");
        return res;
    }

    public void Load(bool touch = true)
    {
        _env = null; Current = null; KnownKey = null; Problem = null;   //чтобы перезагрузка не оставляла следов от прошлого файла
        _trialEnv = null; Trial = null; _trialLocal = DateTime.MinValue;
        // Resetting State here also clears Revoked, which Evaluate would otherwise keep.
        State = LicenseState.None;
        // If the file breaks partway through, the error is logged and the fields read before it
        // stay set.
        try
        {
            if (File.Exists(_path))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(_path));
                var root = doc.RootElement;
                // Times are converted to UTC so they compare directly with the UTC clock.
                if (root.TryGetProperty("lastSeen", out var seen) && seen.TryGetDateTime(out var ls)) _lastSeen = ls.ToUniversalTime();
                if (root.TryGetProperty("lastTry", out var tried) && tried.TryGetDateTime(out var lt)) _lastTry = lt.ToUniversalTime();
                if (root.TryGetProperty("trialStart", out var ts) && ts.TryGetDateTime(out var t)) _trialLocal = t.ToUniversalTime();
                if (root.TryGetProperty("trial", out var tnode))
                {
                    var token = LicenseEnvelope.FromJson(tnode);
                    var trial = LicenseCore.VerifyTrial(token, _keys);
                    if (trial is not null && trial.Fingerprint == _fp)
                    {
                        _trialEnv = token;
                        Trial = trial;
                    }
                    else
                        _log("Лицензия: проба в файле не прошла проверку");
                }
                if (root.TryGetProperty("license", out var node))
                {
                    var env = LicenseEnvelope.FromJson(node);
                    var lic = LicenseCore.Verify(env, _keys);
                    if (lic is null)
                        _log("Лицензия: файл не прошёл проверку подписи");
                    else
                    {
                        _env = env;
                        Current = lic;
                        KnownKey = lic.Key;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _log($"Лицензия: файл не читается — {e.Message}");
        }
        // The registry copy is read after the file, so it still counts toward TrialStart when the
        // file is missing or corrupt.
        try { _markStart = _mark?.Read(); }
        catch (Exception e) { _markStart = null; _log($"Пробный период: копия даты не читается — {e.GetType().Name}"); }
        Evaluate();
        if (touch && (Current is not null || TrialStart is not null)) Touch();   //нет ключа и проба не начата — записывать нечего
    }

    public void Evaluate()
    {
        // Revoked is never changed here, so a rejected key stays blocked until the next Load.
        if (State == LicenseState.Revoked) return;
        if (Current is null)
        {
            Problem = null;
            // At Now == TrialEnds the trial has already ended.
            State = TrialStart is null ? LicenseState.None : Now < TrialEnds ? LicenseState.Trial : LicenseState.TrialEnded;
            return;
        }
        // The fingerprint is checked before expiry, so a file copied from another PC reports
        // OtherPc even if it has also expired.
        if (!string.Equals(Current.Fingerprint, _fp, StringComparison.Ordinal))
        {
            State = LicenseState.OtherPc;
            Problem = "Этот файл лицензии — с другого компьютера. Один ключ работает на одном компьютере: чтобы перенести его сюда, напишите в поддержку на shop.example и приложите ключ.";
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

    /// <summary>Не чаще раза в час сохраняет последнее виденное время, чтобы откат часов не продлевал срок.</summary>
    public void Touch()
    {
        var now = Now;   //Now учитывает откат часов
        // Example: saved at 10:00, at 10:40 nothing is written and at 11:00 it is. This keeps disk
        // writes to at most one per hour.
        if (now - _lastSeen < TimeSpan.FromHours(1)) return;
        _lastSeen = now;
        Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to .tmp and then moving it over means a failure mid-write leaves the
            // previous license.json whole.
            var tmp = _path + ".tmp";
            using (var fs = File.Create(tmp))
            using (var j = new System.Text.Json.Utf8JsonWriter(fs, new System.Text.Json.JsonWriterOptions { Indented = true }))
            {
                j.WriteStartObject();
                if (_env is not null) { j.WritePropertyName("license"); _env.Write(j); }
                j.WriteString("lastSeen", _lastSeen.ToUniversalTime());
                // MinValue means never tried, so it is left out and Load keeps MinValue.
                if (_lastTry != DateTime.MinValue) j.WriteString("lastTry", _lastTry.ToUniversalTime());
                if (_trialEnv is not null) { j.WritePropertyName("trial"); _trialEnv.Write(j); }
                if (_trialLocal != DateTime.MinValue) j.WriteString("trialStart", _trialLocal.ToUniversalTime());
                j.WriteEndObject();
            }
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"Лицензия: не удалось записать файл — {e.Message}");
        }
    }

    /// <summary>
    /// Одно обращение от формы, без фоновых повторов: проверяет формат ключа, активирует его на сервере
    /// и сохраняет лицензию, если она прошла проверку.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string input)
    {
        // NormalizeKey returns null for a bad format. Empty input gets its own message.
        var key = LicenseCore.NormalizeKey(input);
        if (key is null)
            return new ActivationResult
            {
                Error = ActivationError.Rejected,
                Code = "bad_key_format",
                Message = string.IsNullOrWhiteSpace(input)
                    ? "Введите ключ — он пришёл после покупки на shop.example."
                    : "Ключ набран с ошибкой. Проверьте буквы и цифры — ключ пришёл после покупки.",
            };

        var res = await _client.ActivateAsync(key, _fp);
        _log($"Лицензия: активация {LicenseCore.ShortKey(key)} — {(res.Ok ? "да" : res.Code ?? res.Error.ToString())}");
        if (!res.Ok) return res;

        if (!Accept(res.License!, key))   //сервер прислал то, что не прошло проверку: на нашей стороне это сбой, а не отказ
            return new ActivationResult { Error = ActivationError.Retry, Message = "Сервер прислал лицензию, которую не удалось проверить. Попробуйте позже или напишите в поддержку." };

        return res;
    }

    //повторная перепроверка — не чаще раза в 6 часов
    private static readonly TimeSpan RetryEvery = TimeSpan.FromHours(6);

    /// <summary>Пора перепроверить ключ на сервере.</summary>
    public bool RefreshDue
    {
        get
        {
            // Licences from another PC and revoked licences are not rechecked.
            if (Current is null || State is LicenseState.OtherPc or LicenseState.Revoked) return false;
            var now = Now;
            // Both conditions must hold: the signed refresh time has passed, and at least six
            // hours have gone by since the last attempt.
            return now >= Current.RefreshAfter && now - _lastTry >= RetryEvery;
        }
    }

    public async Task<ActivationResult> RefreshAsync()
    {
        if (Current is null) return null!;
        var key = Current.Key;   //снимок до await: пока ждём ответ, форма уже могла поставить другой ключ
        _lastTry = _clock();
        Save();   //чтобы перезапуск не повторял попытку сразу
        var res = await _client.ActivateAsync(key, _fp);
        _log($"Лицензия: перепроверка {LicenseCore.ShortKey(key)} — {(res.Ok ? "да" : res.Code ?? res.Error.ToString())}");
        if (res.Ok)
        {
            if (!Accept(res.License!, key))
                _log("Лицензия: ответ сервера не прошёл проверку");
        }
        else if (res.Error == ActivationError.Rejected)   //сервер уверенно сказал нет
        {
            _env = null;   //чтобы отклонённая лицензия не вернулась при перезагрузке из файла
            Current = null;
            State = LicenseState.Revoked;
            Problem = res.Message;
            // A blocked key is not prefilled in the form, while other rejected keys stay for
            // retyping.
            KnownKey = res.Code == "key_blocked" ? null : key;
            Save();
        }
        return res;
    }

    /// <summary>
    /// Rounded down and never negative: 1.9 days left shows as 1.
    /// </summary>
    public int DaysLeft => Current is not null ? Math.Max(0, (int)Math.Floor((Current.ExpiresAt - Now).TotalDays)) : 0;

    /// <summary>Проверяет подпись, совпадение ключа и отпечатка компьютера до записи.</summary>
    private bool Accept(LicenseEnvelope env, string key)
    {
        var lic = LicenseCore.Verify(env, _keys);
        // The key must match the one requested, so a valid licence for a different key or machine
        // is refused.
        if (lic is null || lic.Key != key || lic.Fingerprint != _fp) return false;
        _env = env;
        Current = lic;
        KnownKey = key;
        // Evaluate then runs and can still lower this to Expired if Now is already past ExpiresAt.
        State = LicenseState.Active;
        Problem = null;
        _lastSeen = lic.IssuedAt;
        // Resetting the last attempt means the next refresh waits only for RefreshAfter.
        _lastTry = DateTime.MinValue;
        Evaluate();
        Save();
        return true;
    }
}
