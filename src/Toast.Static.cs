using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Zahvat;

/// <summary>
/// Карточка результата после захвата — та же WPF, что у нашего Toolbar и окна
/// настроек, в наших тёмных цветах и тех же шрифтах.
/// Без перехвата фокуса, снизу справа, сама исчезает; клик по телу открывает
/// файл, крестик закрывает.
/// </summary>
sealed partial class Toast : Window
{
    /// <summary>
    /// The one card on screen; Show closes it before making a new one, and Closed clears it only
    /// while it still points at that window.
    /// </summary>
    static Toast? _current;

    /// <remarks>
    /// <paramref name="error"/>: ошибка — карточка в цвете предупреждения и без авто‑закрытия,
    /// фокус не забирает.
    /// <paramref name="action"/>: подпись кнопки действия в карточке — напр. «Скачать»;
    /// <paramref name="onAction"/> вызывается по ней, и карточка закрывается.
    /// </remarks>
    public static void Show(string title, string detail, BitmapSource? thumb = null,
                            string? file = null, bool warn = false, bool sticky = false, bool error = false,
                            string? action = null, Action? onAction = null)
    {
        _current?.Close();
        // An error is shown as a warning that never auto-closes, whatever warn and sticky were
        // passed.
        _current = new Toast(title, detail, thumb, file, warn || error, sticky || error, error, action, onAction);
        _current.Show();
    }

    /// Сразу убрать карточку — перед скриншотом, чтобы не попала в кадр.
    public static void HideNow() { _current?.Close(); _current = null; }

    /// Другой текст в детали без пересоздания карточки и таймера.
    public static void Update(string detail)
    {
        // Does nothing if no card is open or it was built with an empty detail, since then no
        // detail block exists.
        if (_current?._detail != null) _current._detail.Text = detail;
    }

    // Ошибки открытия глушим.
    static void Open(string target, string? args)
    { try { Elevation.ShellOpen(target, args); } catch { } }
}
