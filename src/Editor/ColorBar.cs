/*
 * Drives the editor's color choice from a toolbar chip that opens a popup holding a palette grid,
 * a saturation/brightness square, a hue strip, a hex code box and a pipette button. Every route
 * ends in Set: palette cells, recent chips, drags in the picker and a typed code. Set writes the
 * canvas color, redraws the recent row, the chip and the palette rings, and raises Changed. Hue,
 * saturation and brightness are kept in fields beside the canvas RGB. Picker drags write those
 * fields and convert them to RGB, while colors from elsewhere are converted back in SyncPicker.
 * The popup must be built before the first Set, because Set writes to the preview and hex box that
 * BuildPopup creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
namespace Zahvat.Editor
{
    /// <summary>
    /// Верхняя панель цвета. Кружок в тулбаре открывает палитру: ряд недавних цветов, ниже
    /// решётка готовых клеток и своё поле цвета, которое показывает текущий цвет и принимает новый.
    /// Рамка ставится на любую клетку, совпавшую с выбранным цветом.
    /// </summary>
    internal sealed class ColorBar
    {
        /// <summary>
        /// Cap on the recent row; saved lists longer than this are cut in the constructor and the
        /// cap is passed on to EditRules.Remember.
        /// </summary>
        public const int QuickCount = 7;
        // Свой цвет: квадрат насыщенности × яркости и полоса тона.
        private const double PickW = 264, SvH = 120, HueH = 14;

        /// <summary>
        /// Kept only to look up the "Ghost" button style when the popup is built.
        /// </summary>
        private readonly FrameworkElement _view;
        private readonly EditorCanvas _canvas;
        private readonly StackPanel _quickPanel;
        private readonly Border _chip;
        private readonly Popup _popup;
        /// <summary>
        /// Replaced as a whole rather than edited in place, so Quick hands out whichever list
        /// instance is current at the time of the call.
        /// </summary>
        private List<int> _quick;

        // Выбранный цвет хранится как RGB. Оттенок, насыщенность и яркость живут здесь, чтобы
        // серый или чёрный цвет не обнулял тон в поле выбора.
        private double _h, _s, _v;
        /// <summary>
        /// Created by BuildSv and BuildHue during construction; PlaceThumbs repaints _svBase with
        /// the pure hue and moves both thumbs.
        /// </summary>
        private Rectangle _svBase;
        private Canvas _svThumbLayer, _hueThumbLayer;
        private FrameworkElement _svThumb, _hueThumb;
        /// <summary>
        /// Preview and hex box are created in BuildPopup and are written by both Set and
        /// SyncPicker.
        /// </summary>
        private Border _preview;
        private TextBox _hexBox;
        // Клетки палитры с их цветом: по ним ставится рамка выбранного цвета.
        private readonly List<(Border ring, int rgb)> _cells = new List<(Border ring, int rgb)>();

        /// <summary>Цвет переключился: всё, что зависит от него, должно перечитаться.</summary>
        public event Action? Changed;
        /// <summary>Пользователь нажал «Пипетка»: перейти к снимку и взять цвет с картинки.</summary>
        public event Action? PipetteRequested;

        public IReadOnlyList<int> Quick => _quick;
        /// <summary>Текущий цвет холста в виде RGB.</summary>
        public int Current => EditRules.Rgb(_canvas.Color.R, _canvas.Color.G, _canvas.Color.B);
        public bool IsOpen => _popup.IsOpen;

        /// <summary>
        /// Order matters: the popup content must exist before the Set call at the end, since Set
        /// touches _preview, _hexBox and _cells.
        /// </summary>
        public ColorBar(FrameworkElement view, EditorCanvas canvas, EditorPrefs prefs)
        {
            _view = view;
            _canvas = canvas;
            _quickPanel = (StackPanel)view.FindName("Colors")!;
            _chip = (Border)view.FindName("ColorChip")!;
            _popup = (Popup)view.FindName("ColorPopup")!;
            _quick = prefs.Quick.Take(QuickCount).ToList();
            ((Button)view.FindName("ColorBtn")!).Click += (_, _) => { if (!_popup.IsOpen) Open(); else _popup.IsOpen = false; };
            _popup.Child = BuildPopup();
            // Each opening re-reads the canvas color, so the square, strip, preview and code match
            // a color that was changed while the popup was closed.
            _popup.Opened += (_, _) => SyncPicker(_canvas.Color);
            // Restores the saved color without touching the recent list and without raising
            // Changed during construction.
            Set(ToColor(prefs.Color), remember: false, notify: false);
        }

        private static Color ToColor(int rgb)
        {
            var (r, g, b) = EditRules.Split(rgb);
            return Color.FromRgb(r, g, b);
        }
        private static int ToRgb(Color c) => EditRules.Rgb(c.R, c.G, c.B);

        public void Open() => _popup.IsOpen = true;
        public void Close() => _popup.IsOpen = false;

        /// <summary>Задать активный цвет; <paramref name="remember"/> — попал в недавние.</summary>
        public void Set(Color c, bool remember, bool notify = true, bool fromPicker = false)
        {
            // The canvas is written first, so Current inside RebuildQuick already sees the new
            // color when it places the ring.
            _canvas.Color = c;
            int rgb = ToRgb(c);
            if (remember)
            {
                var quick = EditRules.Remember(_quick, rgb, QuickCount);
                if (!quick.SequenceEqual(_quick)) _quick = quick; // список меняется, только если сменился порядок
            }
            // Runs even when remember is false, because the highlight ring has to move to the
            // newly chosen chip.
            RebuildQuick();
            _chip.Background = new SolidColorBrush(c);

            // Every palette cell whose value equals the new color gets a ring, so duplicate
            // palette entries are all marked.
            foreach (var (ring, value) in _cells)
                ring.BorderBrush = value == rgb ? Palette.Brush(Palette.UtilLight) : Brushes.Transparent;

            // Из поля цвета тронули только квадрат или полосу — H и HEX остаются как есть: пересборка
            // оттенка с насыщенностью 0 в сером или чёрном откатила бы прыжок.
            if (fromPicker) { _preview.Background = new SolidColorBrush(c); if (!_hexBox.IsKeyboardFocused) _hexBox.Text = EditRules.Hex(rgb); }
            else SyncPicker(c);

            // Raised for picker drags too, so listeners hear each mouse move and not just the
            // final release.
            if (notify) Changed?.Invoke();
        }

        // Ряд недавних цветов в тулбаре.
        private void RebuildQuick()
        {
            // Read once before the loop; it decides which chip gets the light ring.
            int current = Current;
            _quickPanel.Children.Clear();
            foreach (int rgb in _quick)
            {
                var c = ToColor(rgb);
                var ring = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                    Margin = new Thickness(0, 0, 2, 0), BorderThickness = new Thickness(2),
                    BorderBrush = rgb == current ? Palette.Brush(Palette.UtilLight) : Brushes.Transparent,
                    Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    ToolTip = Name(rgb)
                };
                ring.Child = new Border
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(c),
                    BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1)
                };
                // Choosing a recent color does not reorder the recent list.
                ring.MouseLeftButtonUp += (_, _) => Set(c, remember: false);
                _quickPanel.Children.Add(ring);
            }
        }

        /// <summary>
        /// Linear search in Swatches with SwatchNames read at the same index; the first match wins,
        /// otherwise the tooltip falls back to the hex code.
        /// </summary>
        private static string Name(int rgb)
        {
            for (int i = 0; i < EditorWindow.Swatches.Length; i++)
                if (ToRgb(EditorWindow.Swatches[i]) == rgb) return EditorWindow.SwatchNames[i];
            return EditRules.Hex(rgb);
        }

        private UIElement BuildPopup()
        {
            var p = new StackPanel { Width = PickW };
            p.Children.Add(Caption("Палитра", 0));

            // Twelve columns, so the palette wraps into rows of twelve cells in the 264-wide
            // panel.
            var grid = new UniformGrid { Columns = 12 };
            foreach (int rgb in EditRules.Palette())
            {
                var c = ToColor(rgb);
                var ring = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,
                    Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    ToolTip = EditRules.Hex(rgb)
                };
                ring.Child = new Border
                {
                    CornerRadius = new CornerRadius(4), Margin = new Thickness(1),
                    Background = new SolidColorBrush(c),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(90, 58, 69, 75)), BorderThickness = new Thickness(1)
                };
                ring.MouseEnter += (_, _) => ring.Background = new SolidColorBrush(Color.FromRgb(42, 51, 56));
                ring.MouseLeave += (_, _) => ring.Background = Brushes.Transparent;
                // A palette click adds the color to the recent list and closes the popup straight
                // away.
                ring.MouseLeftButtonUp += (_, _) => { Set(c, remember: true); _popup.IsOpen = false; };
                _cells.Add((ring, rgb));
                grid.Children.Add(ring);
            }
            p.Children.Add(grid);

            p.Children.Add(Caption("Свой цвет — любой", 12));
            p.Children.Add(BuildSv());
            p.Children.Add(BuildHue());

            // Итог — цвет, код и пипетка в одном ряду.
            var fin = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
            _preview = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(6),
                BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1) };
            fin.Children.Add(_preview);
            // MaxLength 7 fits a leading # and six hex digits.
            _hexBox = new TextBox
            {
                Width = 92, Height = 30, Margin = new Thickness(8, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = FontStore.PlexMono, FontSize = 13, Padding = new Thickness(6, 0, 6, 0), MaxLength = 7,
                Foreground = Palette.Brush(Palette.Text), Background = Palette.Brush(Palette.Card),
                BorderBrush = Palette.Brush(Palette.Line), BorderThickness = new Thickness(1),
                CaretBrush = Palette.Brush(Palette.UtilLight), SelectionBrush = Palette.Brush(Palette.Util),
                ToolTip = "Код цвета, например #E5484D. Enter — применить"
            };
            _hexBox.KeyDown += (_, e) =>
            {
                // After Enter the text is selected again, so the next code can be typed over it
                // straight away.
                if (e.Key == Key.Enter) { ApplyHex(); _hexBox.SelectAll(); e.Handled = true; }
                else if (e.Key == Key.Escape) { _popup.IsOpen = false; e.Handled = true; }
            };
            // Leaving the box also applies the text; ApplyHex does nothing to the color when the
            // code is unchanged.
            _hexBox.LostKeyboardFocus += (_, _) => ApplyHex();
            _hexBox.GotKeyboardFocus += (_, _) => _hexBox.SelectAll();
            fin.Children.Add(_hexBox);
            var pipette = new Button
            {
                Style = (Style)_view.FindResource("Ghost"),
                Height = 30, Padding = new Thickness(10, 0, 12, 0),
                ToolTip = "Взять цвет со снимка (I). Alt+щелчок — то же, не меняя инструмент"
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(PipetteIcon());
            row.Children.Add(new TextBlock { Text = "Пипетка", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            pipette.Content = row;
            // The popup is closed before PipetteRequested is raised.
            pipette.Click += (_, _) => { _popup.IsOpen = false; PipetteRequested?.Invoke(); };
            DockPanel.SetDock(pipette, Dock.Right);
            fin.Children.Add(pipette);
            p.Children.Add(fin);

            return new Border
            {
                Margin = new Thickness(10, 4, 10, 14),
                Background = Palette.Brush(Palette.Bg),
                BorderBrush = Palette.Brush(Palette.Line),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.55, Color = Colors.Black },
                Child = p
            };
        }

        private static TextBlock Caption(string text, double top) => new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush(Palette.Muted), Margin = new Thickness(2, top, 0, 6)
        };

        // Знак пипетки: контур из трёх отрезков со скруглёнными концами.
        public static Path PipetteIcon() => new Path
        {
            Data = Geometry.Parse("M9.5,5.5 L12.5,8.5 M11,7 L4,14 L3,15 M12,6 L13.6,4.4 A1.5,1.5 0 0 1 15.6,6.4 L14,8"),
            Width = 18, Height = 18, Stretch = Stretch.None,
            StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Stroke = Palette.Brush(Color.FromRgb(199, 207, 211))
        };

        // Квадрат насыщенности × яркости: поверх слоя тона наложен белый градиент по горизонтали
        // (белый -> прозрачный) и чёрный по вертикали.
        private FrameworkElement BuildSv()
        {
            _svBase = new Rectangle();
            // Stacked in order over the hue layer: white fades out to the right and black fades in
            // downward, giving white at top left, pure hue at top right and black along the
            // bottom.
            var shade = new Rectangle
            {
                Fill = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255),
                    new Point(0, 0), new Point(1, 0))
            };
            var dark = new Rectangle
            {
                Fill = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black,
                    new Point(0, 0), new Point(0, 1))
            };
            // Not hit-testable, so presses over the thumb fall through to the area below.
            _svThumb = new Grid
            {
                Width = 14, Height = 14, IsHitTestVisible = false,
                Children =
                {
                    new Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), StrokeThickness = 1 },
                    new Ellipse { Stroke = Brushes.White, StrokeThickness = 2, Margin = new Thickness(1) }
                }
            };
            _svThumbLayer = new Canvas { IsHitTestVisible = false, Children = { _svThumb } };
            // The clip rounds only the color area; the thumb lives in a sibling layer inside
            // stack, so it is not cut off at the edges.
            var area = new Grid
            {
                Width = PickW, Height = SvH, Background = Brushes.Transparent,
                Children = { _svBase, shade, dark },
                Cursor = Cursors.Cross,
                Clip = new RectangleGeometry(new Rect(0, 0, PickW, SvH), 6, 6)
            };

            var stack = new Grid { Width = PickW, Height = SvH, Children = { area, _svThumbLayer } };
            // Mouse capture keeps the drag going outside the square; SvAt clamps positions that
            // fall beyond its bounds.
            area.MouseLeftButtonDown += (_, e) => { area.CaptureMouse(); SvAt(e.GetPosition(area)); e.Handled = true; };
            area.MouseMove += (_, e) => { if (area.IsMouseCaptured) SvAt(e.GetPosition(area)); };
            // Only a press that started here commits, so releasing over the square after a press
            // elsewhere adds nothing to the recent list.
            area.MouseLeftButtonUp += (_, _) =>
            {
                if (!area.IsMouseCaptured) return;
                area.ReleaseMouseCapture();
                CommitPicker();
            };
            return stack;
        }

        private FrameworkElement BuildHue()
        {
            var stops = new GradientStopCollection();
            // Seven stops at hues 0, 60, … 360, placed at offsets i/6 along the strip.
            for (int i = 0; i <= 6; i++) stops.Add(new GradientStop(ToColor(EditRules.FromHsv(i * 60, 1, 1)), i / 6.0));
            var bar = new Rectangle
            {
                Height = HueH, RadiusX = 4, RadiusY = 4,
                Fill = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 0))
            };
            _hueThumb = new Border
            {
                Width = 8, Height = 20, CornerRadius = new CornerRadius(3), IsHitTestVisible = false,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), BorderThickness = new Thickness(1)
            };
            _hueThumbLayer = new Canvas { IsHitTestVisible = false, Children = { _hueThumb } };
            // The area is 20 high around the 14-high bar, so the 20-high thumb fits inside it.
            var area = new Grid
            {
                Width = PickW, Height = 20.0, Margin = new Thickness(0, 10, 0, 0),
                Background = Brushes.Transparent, Children = { bar, _hueThumbLayer }, Cursor = Cursors.Hand
            };
            // Same capture, commit-on-release pattern as the saturation/brightness square.
            area.MouseLeftButtonDown += (_, e) => { area.CaptureMouse(); HueAt(e.GetPosition(area)); e.Handled = true; };
            area.MouseMove += (_, e) => { if (area.IsMouseCaptured) HueAt(e.GetPosition(area)); };
            area.MouseLeftButtonUp += (_, _) =>
            {
                if (!area.IsMouseCaptured) return;
                area.ReleaseMouseCapture();
                CommitPicker();
            };
            return area;
        }

        /// <summary>
        /// Example: a point at X 132, Y 30 gives saturation 132/264 = 0.5 and brightness 1 − 30/120
        /// = 0.75.
        /// </summary>
        private void SvAt(Point p)
        {
            _s = Math.Clamp(p.X / PickW, 0, 1);
            _v = 1 - Math.Clamp(p.Y / SvH, 0, 1);
            FromPicker(remember: false);
        }

        private void HueAt(Point p)
        {
            // Example: X 88 gives 88/264 × 360 = 120 degrees; clamping keeps the hue between 0 and
            // 360.
            _h = Math.Clamp(p.X / PickW, 0, 1) * 360;
            // В чёрном тон не виден: насыщенность и яркость поднимаются до полных.
            if (_s == 0 && _v == 0) { _s = 1; _v = 1; }
            FromPicker(remember: false);
        }

        /// <summary>
        /// Called only on mouse release, so dragging adds only the final color to the recent list.
        /// </summary>
        private void CommitPicker() => FromPicker(remember: true);

        /// <summary>Цвет из поля выбора; в недавние попадает только по отпусканию кнопки.</summary>
        private void FromPicker(bool remember)
        {
            // Thumbs move before Set, and fromPicker keeps Set from calling SyncPicker, which
            // would read the hue back out of the RGB and, for a gray or black, reset the hue.
            PlaceThumbs();
            Set(ToColor(EditRules.FromHsv(_h, _s, _v)), remember, true, fromPicker: true);
        }

        /// <summary>Обратный обмен: пришло извне (клетка, прошлый сеанс) — оттенок выбранного RGB возвращается.</summary>
        private void SyncPicker(Color c)
        {
            // Saturation and brightness are always taken from the incoming color; the hue is taken
            // only when both are above zero.
            var (h, s, v) = EditRules.ToHsv(ToRgb(c));
            if (s > 0 && v > 0) _h = h;   // тон чёрного и серого не читается, прежний остаётся
            _s = s; _v = v;
            PlaceThumbs();
            _preview.Background = new SolidColorBrush(c);
            _hexBox.Text = EditRules.Hex(ToRgb(c));
        }

        private void PlaceThumbs()
        {
            _svBase.Fill = new SolidColorBrush(ToColor(EditRules.FromHsv(_h, 1, 1)));
            // Subtracting half the thumb size centers it on the point. Example: saturation 0.5
            // puts the 14-wide thumb at 0.5 × 264 − 7 = 125.
            Canvas.SetLeft(_svThumb, _s * PickW - 7);
            Canvas.SetTop(_svThumb, (1 - _v) * SvH - 7);
            // Same centering for the 8-wide hue thumb; hue 180 gives 180/360 × 264 − 4 = 128.
            Canvas.SetLeft(_hueThumb, _h / 360 * PickW - 4);
            Canvas.SetTop(_hueThumb, 0);
        }

        private void ApplyHex()
        {
            // A code that parses is applied only when it differs from the current color, so
            // re-entering the same code does not reorder the recent list.
            if (EditRules.TryParseHex(_hexBox.Text, out int rgb))
            {
                if (rgb != Current) Set(ToColor(rgb), remember: true, fromPicker: false);
                // The box is rewritten in the form EditRules.Hex produces; text that fails to
                // parse is replaced with the current color's code.
                _hexBox.Text = EditRules.Hex(rgb);
            }
            else _hexBox.Text = EditRules.Hex(Current);
        }

        /// <summary>
        /// Outline color for the recent chips and the preview swatch.
        /// </summary>
        private static readonly Color Line = Color.FromRgb(58, 69, 75);
    }
}
