/*
 * Builds and shows a borderless, topmost notification window near the bottom-right corner of the
 * work area and keeps at most one of them open through the static `_current` slot. The `ShowShot`
 * and `ShowTrial` entry points close the previous toast, build a new one through a `Create`
 * overload and the private constructor, then show it. The constructor lays out one of three looks
 * from flags: a compact screenshot row, a full card with a thumbnail, or a trial card with the
 * brand mark. The window starts at zero opacity, is positioned on `Loaded`, and fades in through
 * `Appear`. A deferred toast waits for `Reveal` before appearing. A timer fades and closes the
 * toast unless the cursor is over it, and `Closed` clears `_current`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;

namespace Zahvat;

/// <summary>Borderless notification in the bottom-right corner of the work area; only one is shown at a time.</summary>
internal sealed partial class Toast : Window
{
    /// <summary>
    /// Counts from the moment the toast appears, not from creation, because only `Appear` starts
    /// it. A warning toast raises the interval to 15 s in the constructor.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>Duration of the fade-in and rise when the toast appears.</summary>
    public const int AppearMs = 78;

    /// <summary>
    /// Transparent margin around the card that leaves room in the window for the drop shadow's blur
    /// and 10 px downward offset. The positioning code adds its right and bottom values back, so
    /// the card itself, not the window, sits `Edge` pixels from the work-area corner.
    /// </summary>
    private static readonly Thickness ShadowRoom = new(30, 20, 40, 50);
    private const double Edge = 12;

    /// <summary>Screenshot toast with thumbnail, edit and folder links. With <paramref name="deferred"/>
    /// the window is shown invisible and only appears after <see cref="Reveal"/>.</summary>
    public static Toast ShowShot(string title, string? note, BitmapSource? thumb, string? file, Action? onEdit, bool deferred)
    {
        // Closing the old toast runs its `Closed` handler, which clears `_current` before the new
        // toast is stored.
        _current?.Close();
        _current = Create(title, note, thumb, file, onEdit);
        // Set before `Show` so that the `Loaded` handler, which checks this flag, holds the toast
        // hidden until `Reveal` is called.
        _current._deferred = deferred;
        _current.Show();
        return _current;
    }

    /// <summary>Trial-expired toast with a buy button and a key-entry link.</summary>
    public static Toast ShowTrial(string title, string detail, Action onBuy, Action onKey)
    {
        _current?.Close();
        // Not deferred, so this toast fades in as soon as it has loaded.
        _current = Create(title, detail, onBuy, onKey);
        _current.Show();
        return _current;
    }

    /// <summary>Trial toast: brand mark instead of a thumbnail, warning look.</summary>
    internal static Toast Create(string title, string detail, Action onBuy, Action onKey) =>
        new(title, detail, null, null, warn: true, sticky: false, error: false,
            action: "Купить ключ", onAction: onBuy, link: "Ввести ключ", onLink: onKey, mark: true);

    /// <summary>Gradient square with corner brackets, scaled to <paramref name="size"/>.</summary>
    private static FrameworkElement Mark(double size)
    {
        // Drawn on a fixed 32×32 canvas; the `Viewbox` below scales the whole drawing to the
        // requested size, e.g. 40 px gives a factor of 1.25.
        var c = new Canvas { Width = 32, Height = 32 };
        // Adds one rounded, solid-filled rectangle at (l, t) with size w×h and corner radius r.
        void Rect(double l, double t, double w, double h, double r, byte cr, byte cg, byte cb)
        {
            var f = new System.Windows.Shapes.Rectangle
            {
                Width = w, Height = h, RadiusX = r, RadiusY = r,
                Fill = new SolidColorBrush(Color.FromRgb(cr, cg, cb))
            };
            Canvas.SetLeft(f, l); Canvas.SetTop(f, t);
            c.Children.Add(f);
        }
        Rect(1, 1, 30, 30, 7, 74, 61, 168);       // #4A3DA8
        Rect(3, 2, 26, 24, 6, 108, 92, 214);      // #6C5CD6
        c.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M8.5,11 V7.5 H12 M20,7.5 H23.5 V11 M23.5,17 V20.5 H20 M12,20.5 H8.5 V17"),
            Stroke = new SolidColorBrush(Color.FromRgb(53, 184, 180)),
            StrokeThickness = 2.2, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        // Not hit-testable, so clicks on the icon go to the elements beneath it instead of
        // stopping at the drawing.
        return new Viewbox { Width = size, Height = size, Child = c, IsHitTestVisible = false };
    }

    /// <summary>Compact screenshot toast; a note turns it into a warning.</summary>
    internal static Toast Create(string title, string? note, BitmapSource? thumb, string? file, Action? onEdit) =>
        new(title, note, thumb, file, warn: note != null, sticky: false, error: false,
            action: "Изменить", onAction: onEdit, shot: true);

    /// <summary>
    /// True from `Show` until the toast closes, because `Closed` sets `_current` back to null.
    /// </summary>
    public static bool Visible => _current != null;

    private readonly bool _sticky;

    /// <summary>
    /// Reveal state: `_deferred` says the toast must wait, `_revealAsked` records that `Reveal` was
    /// called, and `_revealed` makes `Appear` run only once.
    /// </summary>
    private bool _deferred, _revealAsked, _revealed;
    /// <summary>
    /// Holds the element whose screen bounds `ThumbOnScreen` reports: the bordered frame in the
    /// compact layout and the inner image in the full layout. It stays null when there is no
    /// thumbnail or when the brand mark is shown.
    /// </summary>
    private FrameworkElement? _thumbEl;
    private TextBlock? _detail;
    /// <summary>
    /// Shared by the slide grid and `ThumbOnScreen`, so the thumbnail's position can be corrected
    /// for the rise offset during animation.
    /// </summary>
    private readonly TranslateTransform _rise = new();

    /// <summary>Lets a deferred toast appear; if it isn't loaded yet, it appears on load.</summary>
    public void Reveal()
    {
        // Does nothing on a non-deferred toast, and repeated calls have no further effect.
        if (!_deferred || _revealAsked) return;
        _revealAsked = true;
        // When the window has not loaded yet, the `Loaded` handler sees `_revealAsked` and calls
        // `Appear` itself.
        if (IsLoaded) Appear();
    }

    private void Appear()
    {
        if (_revealed) return;
        _revealed = true;
        var d = TimeSpan.FromMilliseconds(AppearMs);
        // Fades from 0 to 1 over `AppearMs` (78 ms).
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, d));
        // The 6 px upward slide runs only when the system setting for client-area animations is
        // on; otherwise the toast only fades in.
        if (SystemParameters.ClientAreaAnimation)
            _rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, d));
        if (!_sticky) _timer.Start();
    }

    /// <summary>Thumbnail bounds in screen pixels, or null when there is no loaded thumbnail.</summary>
    public System.Windows.Rect? ThumbOnScreen()
    {
        // Returns null when there is no thumbnail element, when it has not loaded, or when it has
        // no width yet.
        if (_thumbEl == null || !_thumbEl.IsLoaded || _thumbEl.ActualWidth <= 0) return null;
        try
        {
            // Measured as if the rise animation had already settled.
            var at = _thumbEl.PointToScreen(new System.Windows.Point(0, -_rise.Y));
            // Subtracting the current rise offset gives the settled position. For example, with
            // `_rise.Y` at 3 halfway through the slide, the element is drawn 3 px low, so asking
            // for y = -3 gives the top it will have at rest.
            var to = _thumbEl.PointToScreen(new System.Windows.Point(_thumbEl.ActualWidth, _thumbEl.ActualHeight - _rise.Y));
            return new System.Windows.Rect(at, to);
        }
        catch (InvalidOperationException) { return null; }
    }

    internal FrameworkElement? ThumbElement => _thumbEl;

    /// <param name="warn">Accent title, wrapped text, warning border and a longer timeout.</param>
    /// <param name="sticky">No auto-close; stays until closed.</param>
    /// <param name="shot">Compact screenshot layout with links instead of buttons.</param>
    private Toast(string title, string? detail, BitmapSource? thumb, string? file,
        bool warn, bool sticky, bool error, string? action, Action? onAction,
        bool shot = false, string? link = null, Action? onLink = null, bool mark = false)
    {
        // Warnings stay on screen 15 s instead of 10 s before they start to fade.
        if (warn) _timer.Interval = TimeSpan.FromSeconds(15);
        _sticky = sticky;
        WindowStyle = WindowStyle.None;
        // A transparent, style-less window lets the rounded card and its shadow show over the
        // desktop with no frame around them.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // The toast is shown without taking focus from the active window.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // Sizing to content gives `ActualWidth`/`ActualHeight` their values, which the `Loaded`
        // handler uses to place the window.
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = FontStore.Manrope;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // Starts fully transparent; only `Appear` fades it in.
        Opacity = 0;
        Color accent = Color.FromRgb(210, 179, 131);

        // The close button's template draws its own ✕ glyph, so the `Content` set here is not what
        // appears.
        var close = new Button { Content = "✕", ToolTip = "Закрыть", Cursor = Cursors.Arrow, Style = CloseStyle() };
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        // A right-click anywhere on the toast dismisses it.
        MouseRightButtonUp += (_, e) => { e.Handled = true; Close(); };

        var grid = new Grid();
        // Three columns: auto for the thumbnail or mark, star for the text, and auto for the close
        // button in column 2.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (shot)
        {
            if (thumb != null)
            {
                // The 34×22 frame paints the thumbnail as a brush with UniformToFill, so the image
                // is cropped to fill the frame rather than letterboxed.
                var frame = new Border
                {
                    Width = 34, Height = 22,
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(58, 69, 75)),
                    Background = new ImageBrush(thumb) { Stretch = Stretch.UniformToFill },
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 9, 0)
                };
                RenderOptions.SetBitmapScalingMode(frame, BitmapScalingMode.HighQuality);
                _thumbEl = frame;
                grid.Children.Add(frame);
            }
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = title, FontSize = 11.5, FontWeight = FontWeights.Bold,
                LineHeight = 17.83, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = Palette.Brush(warn ? accent : Palette.Text)
            });
            var links = new TextBlock
            {
                FontSize = 11, LineHeight = 17.05, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = new SolidColorBrush(Color.FromRgb(199, 207, 211))
            };
            // The edit link comes first; the separator is only inserted when a link is already
            // present, so a lone folder link has no leading dot.
            if (onAction != null) links.Inlines.Add(Link(links, action ?? "Изменить", onAction));
            if (file != null)
            {
                if (links.Inlines.Count > 0) links.Inlines.Add(new Run(" · "));
                // Passes `/select,` with the quoted path so Explorer opens the containing folder
                // with the file selected; the quotes keep paths with spaces in one argument.
                links.Inlines.Add(Link(links, "Открыть папку", () => Open("explorer.exe", "/select,\"" + file + "\"")));
            }
            // The links line is left out entirely when there is neither an edit action nor a file.
            if (links.Inlines.Count > 0) text.Children.Add(links);
            if (!string.IsNullOrEmpty(detail))
                text.Children.Add(_detail = new TextBlock
                {
                    Text = detail, FontSize = 11, Foreground = Palette.Brush(accent),
                    MaxWidth = 300, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            close.Margin = new Thickness(9, 0, -2, 0);
            close.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(close);
        }
        else
        {
            if (mark)
            {
                var icon = Mark(40);
                icon.Margin = new Thickness(2, 2, 16, 0);
                icon.VerticalAlignment = VerticalAlignment.Top;
                grid.Children.Add(icon);
            }
            else if (thumb != null)
            {
                // The scale fits the image inside 96×64 without enlarging it. For example,
                // 1920×1080 gives min(0.05, 0.059, 1) = 0.05, so 96×54; a 50×20 image keeps scale
                // 1.
                double scale = Math.Min(Math.Min(96d / thumb.PixelWidth, 64d / thumb.PixelHeight), 1);
                var img = new Image
                {
                    Source = thumb,
                    Width = Math.Max(1, thumb.PixelWidth * scale),
                    Height = Math.Max(1, thumb.PixelHeight * scale),
                    Stretch = Stretch.Fill
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                var frame = new Border
                {
                    Width = 96, Height = 64, Child = img,
                    CornerRadius = new CornerRadius(6),
                    Background = Palette.Brush(Palette.Bg),
                    BorderBrush = Palette.Brush(Palette.Line),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 14, 0),
                    ClipToBounds = true
                };
                grid.Children.Add(frame);
                // The image itself is recorded rather than the 96×64 frame, so the reported bounds
                // match the visible picture and not its padding.
                _thumbEl = img;
            }

            // A warning wraps at full width; otherwise the detail is one trimmed line.
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = Palette.Brush(warn ? accent : Palette.Text),
                MaxWidth = warn ? 320 : double.PositiveInfinity,
                TextWrapping = warn ? TextWrapping.Wrap : TextWrapping.NoWrap
            });
            if (!string.IsNullOrEmpty(detail))
                text.Children.Add(_detail = new TextBlock
                {
                    Text = detail, FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted),
                    MaxWidth = warn ? 320 : 250,
                    TextWrapping = warn ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    TextTrimming = warn ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            // Fixed line spacing for the trial detail text.
            if (mark && _detail != null)
            {
                _detail.LineHeight = 17;
                _detail.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            }
            // For the trial card, a `DockPanel` that does not fill with its last child lets the
            // brand text dock to the right edge of the 430 px card, with the buttons on the left.
            // Other toasts lay the items out in a plain horizontal row.
            Panel line = mark ? new DockPanel { LastChildFill = false, Margin = new Thickness(0, 9, 0, 0) }
                : new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            if (action != null && onAction != null)
            {
                var btn = new Button
                {
                    Content = action, Style = Toolbar.ButtonStyle("Main"),
                    FontFamily = FontStore.Manrope,
                    Height = 26, Padding = new Thickness(Edge, 0, Edge, 0), Margin = new Thickness(0, 0, 14, 0),
                };
                if (mark)
                {
                    btn.Style = PrimaryStyle();
                    btn.FontSize = 12;
                    btn.ToolTip = "Откроется страница Захвата на valvavex.ru";
                }
                // The action runs before the toast closes.
                btn.Click += (_, _) => { onAction(); Close(); };
                line.Children.Add(btn);
            }
            if (link != null && onLink != null)
            {
                var lnk = new TextBlock
                {
                    Text = link, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 14, 0),
                    Foreground = Palette.Brush(Palette.TealLight),
                    VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand
                };
                // Marking the event handled stops it from bubbling up to window-level mouse
                // handlers.
                lnk.MouseLeftButtonUp += (_, e) => { e.Handled = true; onLink(); Close(); };
                line.Children.Add(lnk);
            }
            if (file != null)
            {
                var folder = new TextBlock
                {
                    Text = "Открыть папку", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 14, 0),
                    Foreground = Palette.Brush(Palette.TealLight), Cursor = Cursors.Hand
                };
                folder.MouseLeftButtonUp += (_, e) =>
                {
                    // Handled here so the window's click-to-open-file handler does not also open
                    // the file.
                    e.Handled = true;
                    Open("explorer.exe", "/select,\"" + file + "\"");
                    Close();
                };
                line.Children.Add(folder);
            }
            var brand = new TextBlock
            {
                Text = "by brivelor", FontSize = 10, FontFamily = FontStore.PlexMono,
                Foreground = Palette.Brush(Palette.Faint), VerticalAlignment = VerticalAlignment.Center
            };
            // Only the trial card's `DockPanel` reads this; in the `StackPanel` the brand simply
            // follows the other items.
            if (mark) DockPanel.SetDock(brand, Dock.Right);
            line.Children.Add(brand);
            text.Children.Add(line);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            close.VerticalAlignment = VerticalAlignment.Top;
            close.Margin = new Thickness(8, -2, -2, 0);
            grid.Children.Add(close);
        }

        // Compact toasts use tighter padding and no minimum width; the trial card is fixed at 430
        // px, and the others are at least 300 px wide.
        var card = new Border
        {
            Padding = shot ? new Thickness(10, 8, 10, 8) : new Thickness(Edge),
            MinWidth = shot ? 0 : 300,
            Width = mark ? 430 : double.NaN,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(235, 15, 19, 21)),
            BorderBrush = warn ? Palette.Brush(Palette.Warn) : new SolidColorBrush(Color.FromRgb(42, 51, 56)),
            BorderThickness = new Thickness(1),
            Child = grid,
            // Hand cursor only where a click opens the file.
            Cursor = file != null ? Cursors.Hand : null
        };
        // The shadow belongs to a separate plain border of the same shape behind the card, so the
        // effect is applied to that shape and not to the card and its text.
        var shadow = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 10, Direction = 270, Opacity = 0.5 };
        // The rise transform is on this grid, so the card and its shadow slide together.
        var slide = new Grid { Margin = ShadowRoom, RenderTransform = _rise, Children =
        {
            new Border { CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Color.FromArgb(235, 15, 19, 21)), Effect = shadow },
            card
        }};
        Content = slide;
        // A click anywhere but on a link opens the file.
        if (file != null) MouseLeftButtonUp += (_, e) =>
        { if (e.OriginalSource is FrameworkContentElement) return; Open(file, null); Close(); };
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            // Puts the card's right edge `Edge` (12 px) inside the work area: Left + ActualWidth -
            // ShadowRoom.Right equals wa.Right - 12.
            Left = wa.Right - Edge + ShadowRoom.Right - ActualWidth;
            Top = wa.Bottom - Edge + ShadowRoom.Bottom - ActualHeight;
            if (_deferred && !_revealAsked) return; // wait for Reveal
            Appear();
        };
        _timer.Tick += (_, _) =>
        {
            // While hovered, this tick is skipped and the timer keeps running, so the check
            // repeats after another full interval.
            if (IsMouseOver) return; // stays while under the cursor
            _timer.Stop();
            // With no start value, the animation runs from the current opacity to 0 over 220 ms,
            // and the window closes when it completes.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, fade);
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            // `_current` is cleared only when it still refers to this toast, so closing an older
            // toast never removes a newer one.
            if (_current == this) _current = null;
        };
    }

    /// <summary>Teal filled button: lightens on hover, shifts down 1 px while pressed.</summary>
    private static Style PrimaryStyle()
    {
        // Builds a 150 ms color animation aimed at the brush of the template border named "Bg".
        static ColorAnimation To(byte r, byte g, byte b)
        {
            var a = new ColorAnimation(Color.FromRgb(r, g, b), TimeSpan.FromMilliseconds(150));
            Storyboard.SetTargetName(a, "Bg");
            Storyboard.SetTargetProperty(a, new PropertyPath("(Border.Background).(SolidColorBrush.Color)"));
            return a;
        }
        var tpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Bg");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        // The template border gets its own brush here, which the hover storyboards animate between
        // the base teal and the lighter teal.
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(20, 128, 127)));
        border.SetValue(RenderTransformProperty, new TranslateTransform());
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The button's `Padding` becomes the content's margin, since this template has no other
        // place that uses it.
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.AppendChild(content);
        tpl.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.EnterActions.Add(new BeginStoryboard { Storyboard = new Storyboard { Children = { To(24, 151, 148) } } });
        hover.ExitActions.Add(new BeginStoryboard { Storyboard = new Storyboard { Children = { To(20, 128, 127) } } });
        tpl.Triggers.Add(hover);
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        // While pressed, the border's transform is replaced by a 1 px downward shift; it goes back
        // when the trigger ends.
        press.Setters.Add(new Setter(RenderTransformProperty, new TranslateTransform(0, 1), "Bg"));
        tpl.Triggers.Add(press);
        return new Style(typeof(Button))
        {
            Setters = { new Setter(Control.TemplateProperty, tpl), new Setter(Control.ForegroundProperty, Brushes.White),
                new Setter(Control.FontWeightProperty, FontWeights.Bold), new Setter(Control.CursorProperty, Cursors.Hand),
                new Setter(FocusVisualStyleProperty, null) }
        };
    }

    /// <summary>
    /// Close-button look: a 20×20 square with a muted ✕. On hover its background fills in and the
    /// glyph brightens.
    /// </summary>
    private static Style CloseStyle()
    {
        var tpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Bg");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var x = new FrameworkElementFactory(typeof(TextBlock), "X");
        x.SetValue(TextBlock.TextProperty, "✕");
        x.SetValue(TextBlock.FontSizeProperty, 10.0);
        x.SetValue(TextBlock.ForegroundProperty, Palette.Brush(Palette.Muted));
        x.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        x.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(x);
        tpl.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(27, 34, 38)), "Bg"));
        hover.Setters.Add(new Setter(TextBlock.ForegroundProperty, Palette.Brush(Palette.Text), "X"));
        tpl.Triggers.Add(hover);
        return new Style(typeof(Button))
        {
            Setters = { new Setter(Control.TemplateProperty, tpl), new Setter(FrameworkElement.WidthProperty, 20.0),
                new Setter(FrameworkElement.HeightProperty, 20.0), new Setter(FrameworkElement.FocusVisualStyleProperty, null) }
        };
    }

    // Link in the screenshot toast's line: takes the line's color, turns teal under the cursor,
    // runs its action and closes the toast.
    private Hyperlink Link(TextBlock links, string label, Action act)
    {
        // The underline is removed and the color is copied from the line, so the link reads as
        // plain text until hovered.
        var h = new Hyperlink(new Run(label))
        {
            Foreground = links.Foreground, TextDecorations = null, Cursor = Cursors.Hand
        };
        h.MouseEnter += (_, _) => h.Foreground = Palette.Brush(Palette.TealLight);
        // Restores the color captured from the line when the cursor leaves.
        h.MouseLeave += (_, _) => h.Foreground = links.Foreground;
        h.Click += (_, _) => { act(); Close(); };
        return h;
    }
}
