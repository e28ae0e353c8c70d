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
sealed class Toast : Window
{
    /// <summary>
    /// The one card on screen; Show closes it before making a new one, and Closed clears it only
    /// while it still points at that window.
    /// </summary>
    static Toast? _current;
    readonly DispatcherTimer _timer;
    TextBlock? _detail;

    /// <remarks>
    /// <paramref name="error"/>: ошибка — карточка в цвете предупреждения и без авто‑закрытия,
    /// фокус не забирает.
    /// <paramref name="action"/>: подпись кнопки действия в карточке — напр. «Скачать»;
    /// <paramref name="onAction"/> вызывается по ней, и карточка закрывается.
    /// </remarks>
    public static void Show(string title, string detail, BitmapSource? thumb,
                            string? file, bool warn = false, bool sticky = false, bool error = false,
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

    Toast(string title, string detail, BitmapSource? thumb, string? file, bool warn, bool sticky,
          bool error, string? action, Action? onAction)
    {
        // Ordinary cards fade after 10 s. Warnings and errors wait 15 s unless sticky, in which
        // case the timer never starts.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // Предупреждения и ошибки живут дольше — 15 с.
        if (warn) _timer.Interval = TimeSpan.FromSeconds(15);
        WindowStyle               = WindowStyle.None;
        AllowsTransparency        = true;
        Background                = Brushes.Transparent;
        ShowInTaskbar             = false;
        ShowActivated             = false;          // не отнимать фокус
        Topmost                   = true;
        ResizeMode                = ResizeMode.NoResize;
        SizeToContent             = SizeToContent.WidthAndHeight;
        FontFamily                = FontStore.Manrope;
        // The card starts fully transparent and the fade-in on Loaded brings it to 1.
        Opacity                   = 0;

        // Содержимое: превью слева, текст справа, крестик сверху.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (thumb != null)
        {
            // Fit the preview into 96×64 and keep its proportions. For example, 1920×1080 gives
            // min(0.05, 0.059) = 0.05, so the image is 96×54.
            double scale = Math.Min(96.0 / thumb.PixelWidth, 64.0 / thumb.PixelHeight);
            scale = Math.Min(scale, 1.0);                        // маленькое не раздуваем
            // Math.Max keeps each side at least 1 px for very thin captures.
            var img = new Image {
                Source = thumb,
                Width  = Math.Max(1, thumb.PixelWidth  * scale),
                Height = Math.Max(1, thumb.PixelHeight * scale),
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            var sheet = new Border {
                Width = 96, Height = 64, CornerRadius = new CornerRadius(6),
                Background = Palette.Brush(Palette.Bg), BorderBrush = Palette.Brush(Palette.Line),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 14, 0),
                Child = img, ClipToBounds = true
            };
            grid.Children.Add(sheet);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock {
            Text = title, FontSize = 13.5, FontWeight = FontWeights.Bold,
            Foreground = Palette.Brush(warn ? Color.FromRgb(210, 179, 131) : Palette.Text),
            MaxWidth = warn ? 320 : double.PositiveInfinity,   // предупреждение переносит строки
            TextWrapping = warn ? TextWrapping.Wrap : TextWrapping.NoWrap
        });
        // With no detail the field stays null, and Update then changes nothing.
        if (!string.IsNullOrEmpty(detail))
            // Ссылку на деталь сохраняем, чтобы менять текст через Update.
            text.Children.Add(_detail = new TextBlock {
                Text = detail, FontSize = 11.5,
                Foreground = Palette.Brush(Palette.Muted),
                Margin = new Thickness(0, 3, 0, 0),
                MaxWidth = warn ? 320 : 250,
                TextWrapping = warn ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = warn ? TextTrimming.None : TextTrimming.CharacterEllipsis
            });
        // Одна кнопка действия — напр. «Скачать».
        var hasAction = action != null && onAction != null;
        // The row is added even when empty of buttons, because the signature line always goes into
        // it.
        var secondaryRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };

        if (hasAction)
        {
            var act = new Button { Content = action,
                Style = Toolbar.ButtonStyle("Main"), FontFamily = FontStore.Manrope,
                Height = 26, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 14, 0) };
            // The card closes before the action runs, so the action can open a new card without
            // this one covering it.
            act.Click += (_, _) => { Close(); onAction!(); };
            secondaryRow.Children.Add(act);
        }

        if (file != null)
        {
            // «Открыть папку» — файл выделяется в проводнике; клик по самой карточке открывает файл.
            var openFolder = new TextBlock { Text = "Открыть папку", FontSize = 11.5,
                FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush(Palette.TealLight),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 14, 0) };
            // Marking the event handled stops it reaching the window's own left-click handler,
            // which would also open the file itself.
            openFolder.MouseLeftButtonUp += (_, e) => { e.Handled = true;
                Open("explorer.exe", $"/select,\"{file}\""); Close(); };
            secondaryRow.Children.Add(openFolder);
        }

        // The signature sits at the end of the row after any action and folder link.
        secondaryRow.Children.Add(new TextBlock { Text = "by brivelor", FontSize = 10,
            FontFamily = FontStore.PlexMono, Foreground = Palette.Brush(Palette.Faint),
            VerticalAlignment = VerticalAlignment.Center });

        text.Children.Add(secondaryRow);

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The negative margin pulls the cross up and right into the card's padding corner.
        var close = new Button { Style = Toolbar.ButtonStyle("Close"), Width = 26, Height = 26,
                                 ToolTip = "Закрыть",
                                 VerticalAlignment = VerticalAlignment.Top,
                                 Margin = new Thickness(8, -4, -4, 0), Cursor = Cursors.Arrow };
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);

        // Правый клик по карточке — закрыть.
        MouseRightButtonUp += (_, e) => { e.Handled = true; Close(); };

        // The 16 px outer margin stays transparent and leaves room for the drop shadow. Because of
        // it, the visible card ends 16 px from the work-area edge.
        Content = new Border {
            Background = Palette.Brush(Palette.Card),
            BorderBrush = Palette.Brush(warn ? Palette.Warn : Palette.Line),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12), Margin = new Thickness(16),   // место под тень
            MinWidth = 300,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.5 },
            Child = grid,
            Cursor = file != null ? Cursors.Hand : null
        };

        // Clicking anywhere else on the card opens the file and closes it. Child controls that
        // mark the click handled skip this.
        if (file != null)
            MouseLeftButtonUp += (_, __) => { Open(file, null); Close(); };

        Loaded += (_, __) => {
            var wa = SystemParameters.WorkArea;
            // By Loaded, SizeToContent has measured the window, so ActualWidth and ActualHeight
            // already include the shadow margin.
            Left = wa.Right  - ActualWidth;
            Top  = wa.Bottom - ActualHeight;

            // fade‑in и авто‑закрытие по таймеру (при наведении — отложить)
            var fadeIn = new DoubleAnimation(1, TimeSpan.FromMilliseconds(160));
            BeginAnimation(OpacityProperty, fadeIn);
            if (!sticky) _timer.Start();
        };
        _timer.Tick += (_, __) => {
            // While the pointer is over the card, the timer keeps running and the fade is tried
            // again on the next tick.
            if (IsMouseOver) return;                     // не торопить, если навели
            _timer.Stop();
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            // The window closes only after the fade-out finishes, so the card does not vanish
            // abruptly.
            fadeOut.Completed += (_, __2) => Close();
            BeginAnimation(OpacityProperty, fadeOut);
        };
        Closed += (_, __) => {
            // A card closed early by a click must not leave the timer to fade a closed window.
            _timer.Stop();
            if (ReferenceEquals(_current, this)) _current = null;
        };
    }

    // Ошибки открытия глушим.
    static void Open(string target, string? args)
    { try { Elevation.ShellOpen(target, args); } catch { } }
}
