namespace Zahvat;

/// <summary>
/// Тексты пробного периода, собранные в одном месте, чтобы их можно было сверять дословно.
/// </summary>
internal static class TrialText
{
    /// <summary>Хвост подсказки в окне ввода ключа.</summary>
    public const string KeyNote2Tail = ". Ключ можно ввести и позже — закройте окно, Захват продолжит работать.";

    /// <summary>Текст по окончании пробного периода.</summary>
    public const string EndNote = "Снимки и настройки на месте — ничего не пропало. Чтобы снимать дальше, нужен ключ.";

    /// <summary>Добавка для окна просмотра: картинки и PDF без ключа открываются.</summary>
    public const string EndNoteViewer = " Открывать картинки и PDF можно и без ключа.";

    /// <summary>Заголовок подтверждения выхода по истечении пробы.</summary>
    public const string ExitTitle = "Без ключа снимки не работают. Выйти?";

    /// <summary>Пояснение к подтверждению выхода.</summary>
    public const string ExitNote = "Снимки и настройки сохранены. Ключ можно ввести при следующем запуске.";

    /// <summary>Добавка к пояснению для окна просмотра.</summary>
    public const string ExitNoteViewer = " Картинки и PDF по-прежнему открываются двойным щелчком.";

    /// <summary>
    /// These toast texts state their day count in words. Remaining(n) covers the other cases and
    /// returns "последний день" for both 1 and 0.
    /// </summary>
    public const string ToastTwoTitle = "Пробный период: осталось 2 дня";
    public const string ToastTwoText = "Потом для снимков понадобится ключ. Снимки и настройки сохранятся.";
    public const string ToastLastTitle = "Последний день пробного периода";
    public const string ToastLastText = "Осталось меньше суток. Потом для снимков понадобится ключ — снимки и настройки сохранятся.";

    /// <summary>Число суток остатка с округлением вверх (47,98 ч → 2).</summary>
    public static int Days(TimeSpan left) => left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalHours / 24);

    /// <returns>Правильная русская форма (1/2–4/5–0,11–14 → день/дня/дней).</returns>
    public static string Word(int n)
    {
        // The remainders modulo 10 and 100 decide the form: 21 → день, 22 → дня, 11 and 111 →
        // дней, 12–14 → дней, 25 → дней.
        int m10 = n % 10, m100 = n % 100;
        // The "день" test runs first, so 1, 21 and 101 never reach the "дня" branch. Anything
        // neither test catches, including 0, gets "дней".
        return m10 == 1 && m100 != 11 ? "день" : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "дня" : "дней";
    }

    /// <returns>Нужно ли выделять статус предупреждением (осталось не больше двух дней).</returns>
    public static bool Warn(int n) => n <= 2;

    /// <returns><c>осталось N дней</c> / <c>последний день</c>.</returns>
    public static string Remaining(int n) => n > 1 ? $"осталось {n} {Word(n)}" : "последний день";
}
