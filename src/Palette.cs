using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zahvat;

/// <summary>Цвета тёмной темы и общие заготовки: кисти, фон окна, подложка под кнопки.</summary>
internal static class Palette
{
    public static readonly Color Bg        = Color.FromRgb(0x14, 0x1A, 0x1D);
    public static readonly Color Card      = Color.FromRgb(0x0F, 0x13, 0x15);
    public static readonly Color Line      = Color.FromRgb(0x2A, 0x33, 0x38);
    public static readonly Color Text      = Color.FromRgb(0xE8, 0xEC, 0xEE);
    public static readonly Color Muted     = Color.FromRgb(0x8A, 0x96, 0x9C);
    public static readonly Color Faint     = Color.FromRgb(0x5A, 0x64, 0x69);
    public static readonly Color Teal      = Color.FromRgb(0x14, 0x80, 0x7F);
    public static readonly Color TealLight = Color.FromRgb(0x35, 0xB8, 0xB4);
    public static readonly Color Util      = Color.FromRgb(0x6C, 0x5C, 0xD6);
    public static readonly Color UtilLight = Color.FromRgb(0x8B, 0x7C, 0xF6);
    public static readonly Color Warn      = Color.FromRgb(0x8A, 0x6A, 0x3A);

    /// <summary>Замороженная кисть: её можно отдавать любому потоку.</summary>
    public static SolidColorBrush Brush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Фон окна. Окно прозрачное, настоящая Mica под ним невозможна, поэтому корень получает
    /// непрозрачный Bg.
    /// </summary>
    public static void Mica(FrameworkElement root)
    {
        switch (root)
        {
            case Border b: b.Background = Brush(Bg); break;
            case Panel p: p.Background = Brush(Bg); break;
            case Control c: c.Background = Brush(Bg); break;
        }
    }

    /// <summary>Подложка под кнопки: иначе на тёмном снимке они сливаются с фоном.</summary>
    public static FrameworkElement CardBox(UIElement child, Thickness padding) => new Border
    {
        Background = Brush(Color.FromArgb(245, Card.R, Card.G, Card.B)),
        BorderBrush = Brush(Line),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = padding,
        Child = child
    };
}
