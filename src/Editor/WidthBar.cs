/*
 * Builds the thickness control behind a toolbar button: a popup with a preview line, a grid of
 * preset tiles and a two-digit text box, all writing to the editor canvas's Thickness. Every path
 * goes through Set, which clamps the value, stores it on the canvas, refreshes all visuals in Show
 * and optionally raises Changed. The canvas is the only store of the value, so the popup re-reads
 * it and the current pen colour each time it opens. BuildPanel must create the preview line and
 * text box before the first Set, because Show touches both.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Zahvat.Editor;

/// <summary>
/// WidthBar — регулятор толщины инструментов: превью-линия показывает, как пишется карандаш,
/// плитка пресетов, своё значение числом и шаг колесом или стрелками.
/// </summary>
internal sealed class WidthBar
{
	/// <summary>
	/// Background of the preset tile that matches the current thickness.
	/// </summary>
	private static readonly Color Violet = Palette.Util;
	/// <summary>
	/// Number colour on tiles that are not selected.
	/// </summary>
	private static readonly Color Text = Color.FromRgb(199, 207, 211);
	/// <summary>Всплывающая панель регулятора из XAML.</summary>
	private readonly Popup _popup;
	/// <summary>Точка на кнопке: её размер растёт вместе с толщиной, от 3 до 14.</summary>
	private readonly Ellipse _dot;
	private readonly TextBlock _num;
	private Line _sample;
	private TextBox _box;
	/// <summary>
	/// Each preset tile is kept with its label and value so Show can re-highlight the matching tile
	/// after any change.
	/// </summary>
	private readonly List<(Border Plate, TextBlock Num, int Value)> _cells = new();
	private readonly EditorCanvas _canvas;
	/// <summary>
	/// The preview line is inset 30 on each side, so it is drawn 204 units long.
	/// </summary>
	private const double PanelW = 264;

	public WidthBar(FrameworkElement view, EditorCanvas canvas, int value)
	{
		_canvas = canvas;
		_popup = (Popup)view.FindName("WidthPopup");
		_dot = (Ellipse)view.FindName("WidthDot");
		_num = (TextBlock)view.FindName("WidthText");
		var btn = (Button)view.FindName("WidthBtn");
		// The wheel steps one unit per notch whatever the Delta size, and marks the event handled
		// so it does not reach anything underneath.
		btn.Click += (s, e) => _popup.IsOpen = !_popup.IsOpen;
		btn.MouseWheel += (s, e) => { Step(e.Delta > 0 ? 1 : -1); e.Handled = true; };
		_popup.Child = BuildPanel(view);
		// Thickness or colour may have changed through other paths while the popup was closed, so
		// both are refreshed on open.
		_popup.Opened += (s, e) => { Show(); SyncSample(); };
		// notify: false keeps the initial value from raising Changed during construction.
		Set(value, notify: false);
	}

	/// <summary>
	/// There is no copy of the value here; reads always go to the canvas.
	/// </summary>
	public int Value => _canvas.Thickness;
	public bool IsOpen => _popup.IsOpen;
	public event System.Action Changed;

	public void Close() => _popup.IsOpen = false;

	public void Step(int dir) => Set(EditRules.StepThickness(Value, dir));

	public void Set(int t, bool notify = true)
	{
		// Clamping happens before storing, so Show and Changed handlers only ever see the clamped
		// value.
		_canvas.Thickness = EditRules.ClampThickness(t);
		Show();
		if (notify) Changed?.Invoke();
	}

	/// <summary>Превью-линия каждый раз берёт цвет с панели: выбрал фиолетовый — и линия стала им.</summary>
	public void SyncSample() => _sample.Stroke = new SolidColorBrush(_canvas.Color);

	/// <summary>Толщина на кнопке и подсветка выбранного пресета. Панель открыта — меняется сразу.</summary>
	private void Show()
	{
		int t = Value;
		// The button dot grows 0.9 per unit from a base of 3 and is capped at 14; for example, t =
		// 5 gives 7.5, while t = 13 would give 14.7 and is held at 14.
		var dot = System.Math.Clamp(3 + t * 0.9, 3, 14);
		_dot.Width = _dot.Height = dot;
		_num.Text = t.ToString(CultureInfo.InvariantCulture);
		foreach (var c in _cells)
		{
			var sel = c.Value == t;
			c.Plate.Background = sel ? new SolidColorBrush(Violet) : Brushes.Transparent;
			c.Num.Foreground = sel ? Brushes.White : new SolidColorBrush(Text);
		}
		// The preview sits at y = 30 in a 60-high card, so a stroke of at most 44 spans 8 to 52
		// and stays inside the card.
		_sample.StrokeThickness = System.Math.Min(t, 44);
		// While the user is typing in the box, its text is left alone so their input is not
		// overwritten mid-edit.
		if (!_box.IsKeyboardFocused) _box.Text = t.ToString(CultureInfo.InvariantCulture);
	}

	private UIElement BuildPanel(FrameworkElement view)
	{
		var root = new StackPanel { Width = PanelW };
		root.Children.Add(Caption("Толщина линий, размер текста и номеров", 0));

		_sample = new Line
		{
			X1 = 30,
			X2 = PanelW - 30,
			Y1 = 30,
			Y2 = 30,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			Stroke = new SolidColorBrush(_canvas.Color)
		};
		root.Children.Add(new Border
		{
			Height = 60,
			CornerRadius = new CornerRadius(6),
			Background = new SolidColorBrush(Palette.Card),
			BorderBrush = new SolidColorBrush(Color.FromRgb(35, 43, 48)),
			BorderThickness = new Thickness(1),
			ClipToBounds = true,
			Child = new Canvas { Children = { _sample } }
		});

		// With seven columns, presets wrap onto a new row after every seventh.
		var grid = new UniformGrid { Columns = 7, Margin = new Thickness(0, 10, 0, 0) };
		foreach (var t in EditRules.ThicknessPresets)
		{
			// The value is copied per iteration so each tile's handlers keep their own preset.
			var value = t;
			var num = new TextBlock
			{
				Text = t.ToString(CultureInfo.InvariantCulture),
				FontSize = 12.5,
				FontWeight = FontWeights.SemiBold,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			var plate = new Border
			{
				Height = 30,
				Margin = new Thickness(0, 0, 3, 3),
				CornerRadius = new CornerRadius(6),
				Cursor = Cursors.Hand,
				BorderBrush = new SolidColorBrush(Palette.Line),
				BorderThickness = new Thickness(1),
				ToolTip = "Толщина " + t,
				Child = num
			};
			plate.MouseEnter += (s, e) =>
			{
				// Hover shading is skipped on the selected tile so it does not replace the violet
				// highlight; MouseLeave uses the same check.
				if (Value != value) plate.Background = new SolidColorBrush(Color.FromRgb(27, 34, 38));
			};
			plate.MouseLeave += (s, e) =>
			{
				if (Value != value) plate.Background = Brushes.Transparent;
			};
			plate.MouseLeftButtonUp += (s, e) => Set(value);
			_cells.Add((plate, num, t));
			grid.Children.Add(plate);
		}
		root.Children.Add(grid);

		var custom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 0) };
		custom.Children.Add(new TextBlock
		{
			Text = "Своя, 1–60:",
			FontSize = 12.0,
			Foreground = new SolidColorBrush(Palette.Muted),
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(2, 0, 8, 0)
		});
		_box = new TextBox
		{
			Width = 56,
			Height = 30,
			VerticalContentAlignment = VerticalAlignment.Center,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			FontFamily = FontStore.PlexMono,
			FontSize = 13,
			MaxLength = 2,
			Foreground = new SolidColorBrush(Palette.Text),
			Background = new SolidColorBrush(Palette.Card),
			BorderBrush = new SolidColorBrush(Palette.Line),
			BorderThickness = new Thickness(1),
			CaretBrush = Palette.Brush(Palette.UtilLight),
			SelectionBrush = Palette.Brush(Palette.Util),
			ToolTip = "Число от 1 до 60. Enter — применить, стрелки ↑ ↓ — на шаг"
		};
		// Preview: the text box's own caret commands take the arrow keys before KeyDown.
		_box.PreviewKeyDown += (s, e) =>
		{
			if (e.Key == Key.Enter)
			{
				Apply();
				_box.SelectAll();
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				_popup.IsOpen = false;
				e.Handled = true;
			}
			else if (e.Key == Key.Up || e.Key == Key.Down)
			{
				Step(e.Key == Key.Up ? 1 : -1);
				// The box is focused here, so Show skips it and the text has to be written back
				// explicitly.
				_box.Text = Value.ToString(CultureInfo.InvariantCulture);
				_box.SelectAll();
				e.Handled = true;
			}
		};
		_box.LostKeyboardFocus += (s, e) => Apply();
		_box.GotKeyboardFocus += (s, e) => _box.SelectAll();
		custom.Children.Add(_box);
		custom.Children.Add(new TextBlock
		{
			Text = "[  ]  — тоньше / толще\n1–9 — сразу",
			FontSize = 11,
			Foreground = new SolidColorBrush(Palette.Faint),
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(14, 0, 0, 0)
		});
		root.Children.Add(custom);

		return new Border
		{
			Margin = new Thickness(10, 4, 10, 14),
			Background = new SolidColorBrush(Palette.Bg),
			BorderBrush = new SolidColorBrush(Palette.Line),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(12, 10, 12, 12),
			Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.55, Color = Colors.Black },
			Child = root
		};
	}

	/// <summary>
	/// The top argument becomes the caption's top margin.
	/// </summary>
	private static TextBlock Caption(string text, double top) => new()
	{
		Text = text,
		FontSize = 11,
		FontWeight = FontWeights.SemiBold,
		Foreground = new SolidColorBrush(Palette.Muted),
		Margin = new Thickness(2, top, 0, 6)
	};

	private void Apply()
	{
		// Set runs only for a parsed value that differs from the current one, so Changed is not
		// raised for an unchanged entry.
		if (EditRules.TryParseThickness(_box.Text, out int t) && t != Value) Set(t);
		// Always rewriting the box restores the current value after unparseable text and shows the
		// clamped value after an out-of-range one.
		_box.Text = Value.ToString(CultureInfo.InvariantCulture);
	}
}
