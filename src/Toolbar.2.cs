/*
 * Builds the floating action row shown under a capture preview and the rule that places two
 * toolbar panels side by side or stacked. The XAML string with three button styles is parsed once,
 * on first use, into a cached dictionary. Build and ButtonStyle both read their styles from that
 * dictionary. Build makes four buttons, each of which reports its own OutputAction through the
 * callback the caller passes in, and wraps them in a bordered backing. ToolbarWrap is separate: it
 * watches a grid's width and moves the right panel next to the left one or onto a second row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Zahvat;

/// <summary>
/// Плавающий тулбар под превью: Копировать / Сохранить как / Изменить / Готово.
/// Стили кнопок собираются из XAML-строки при первом обращении.
/// </summary>
static class Toolbar
{
    /// Стили кнопок: `Main`, `Ghost` и `Close`.
    const string Styles = """
        <ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                            xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
          <Style x:Key='Main' TargetType='Button'>
            <Setter Property='Foreground' Value='White'/>
            <Setter Property='FontSize' Value='12.5'/>
            <Setter Property='FontWeight' Value='Bold'/>
            <Setter Property='Height' Value='30'/>
            <Setter Property='Padding' Value='14,0'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
            <Setter Property='Template'>
              <Setter.Value>
                <ControlTemplate TargetType='Button'>
                  <Border x:Name='Bg' CornerRadius='5' Background='#14807F'>
                    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bg' Property='Background' Value='#189794'/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <Style x:Key='Ghost' TargetType='Button' BasedOn='{StaticResource Main}'>
            <Setter Property='Foreground' Value='#C7CFD3'/>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='Template'>
              <Setter.Value>
                <ControlTemplate TargetType='Button'>
                  <Border x:Name='Bg' CornerRadius='5' Background='#00FFFFFF' BorderBrush='#2A3338' BorderThickness='1'>
                    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                      <Setter TargetName='Bg' Property='Background' Value='#1B2226'/>
                      <Setter TargetName='Bg' Property='BorderBrush' Value='#3A454B'/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
          <!-- Крестик — как Close в окне настроек (ui.xaml). -->
          <Style x:Key='Close' TargetType='Button'>
            <Setter Property='Width' Value='30'/>
            <Setter Property='Height' Value='30'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
            <Setter Property='Template'>
              <Setter.Value>
                <ControlTemplate TargetType='Button'>
                  <Border x:Name='Bg' CornerRadius='6' Background='#00FFFFFF'>
                    <Path x:Name='X' Data='M0,0 L10,10 M10,0 L0,10' Stroke='#8A969C' StrokeThickness='1.6'
                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                          HorizontalAlignment='Center' VerticalAlignment='Center'/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                      <Setter TargetName='Bg' Property='Background' Value='#1B2226'/>
                      <Setter TargetName='X' Property='Stroke' Value='#E8ECEE'/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
        </ResourceDictionary>
        """;

    /// <summary>
    /// The cache is filled on the first read of Res, by either Build or ButtonStyle. Inside the
    /// XAML, Ghost is BasedOn the Main style through StaticResource, so Main has to stay above
    /// Ghost in the string or parsing fails.
    /// </summary>
    static ResourceDictionary? _res;
    /// <summary>
    /// The ResourceDictionary indexer returns null for an unknown key, so ButtonStyle with a key
    /// other than Main, Ghost or Close gives a null style rather than an exception.
    /// </summary>
    static ResourceDictionary Res => _res ??= (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Styles);

    /// Стиль кнопки по ключу — `Main` / `Ghost` / `Close`.
    public static System.Windows.Style ButtonStyle(string key) => (System.Windows.Style)Res[key];

    /// <summary>
    /// The caller supplies act and decides what each action does; the toolbar only reports which
    /// button was clicked. It returns the outer Border, not the StackPanel, so the caller gets the
    /// buttons together with their backing.
    /// </summary>
    public static System.Windows.FrameworkElement Build(Action<OutputAction> act)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // left is the button's left margin: 0 for the first button and 6 for the rest, so gaps
        // appear only between buttons. main picks the filled Main style; otherwise the outlined
        // Ghost style is used.
        void Make(string text, string tip, OutputAction a, bool main, double left)
        {
            var b = new Button { Content = text, ToolTip = tip,
                                 Margin = new System.Windows.Thickness(left, 0, 0, 0),
                                 Style = (System.Windows.Style)Res[main ? "Main" : "Ghost"],
                                 FontFamily = FontStore.Manrope };
            // Each call to Make captures its own a, so every button passes its own action to the
            // shared callback.
            b.Click += (_, _) => act(a);
            panel.Children.Add(b);
        }

        // Buttons appear left to right in call order. The tooltips only show the shortcuts; no key
        // handling is set up here.
        Make("Копировать",    "Ctrl+C",       OutputAction.Copy,    false, 0);
        Make("Сохранить как…","Ctrl+Shift+S", OutputAction.SaveAs,  false, 6);
        Make("Изменить",      "Открыть в редакторе: стрелки, текст, скрыть данные (Ctrl+E)", OutputAction.Edit, false, 6);
        // This is the only button with the Main style, so Done is the one visually emphasised
        // action.
        Make("Готово",        "Enter или двойной щелчок", OutputAction.Default, true, 6);

        return new System.Windows.Controls.Border {
            // Подложка под кнопки: иначе на тёмном снимке они сливались с фоном.
            Background      = Palette.Brush(Palette.Card, 245),
            BorderBrush     = Palette.Brush(Palette.Line),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius    = new System.Windows.CornerRadius(8),
            Padding         = new System.Windows.Thickness(6),
            Child           = panel
        };
    }
}

/// <summary>
/// Если левая и правая панели помещаются в одну строку — правая стоит рядом, во второй колонке;
/// иначе переносится во вторую строку под левую. Ширину считаем по DesiredSize детей.
/// </summary>
static class ToolbarWrap
{
    /// <summary>
    /// Attach expects a grid with two rows and two columns, where the left panel stays in row 0,
    /// column 0; only the right panel is moved. The handler is never removed, so it lives as long
    /// as the grid.
    /// </summary>
    public static void Attach(System.Windows.Controls.Grid grid,
                              System.Windows.Controls.Panel left,
                              System.Windows.Controls.Panel right)
    {
        grid.SizeChanged += (_, e) =>
        {
            // Height-only changes cannot change the decision, so they are skipped.
            if (!e.WidthChanged) return;
            // The starting 12 matches the 12-pixel left margin the right panel gets when it sits
            // beside the left one. Example: left children 100 and 80 wide, right children 90 wide,
            // so need is 282; a 300-wide grid keeps them in one row, and a 250-wide grid wraps.
            double need = 12;
            // DesiredSize comes from the last measure pass, so the sum reflects the children's
            // measured widths, not the panels' current layout.
            foreach (System.Windows.UIElement c in left.Children)  need += c.DesiredSize.Width;
            foreach (System.Windows.UIElement c in right.Children) need += c.DesiredSize.Width;
            // A width exactly equal to need still counts as fitting.
            bool fits = need <= grid.ActualWidth;
            System.Windows.Controls.Grid.SetRow(right, fits ? 0 : 1);
            // When wrapped, the right panel spans both columns of row 1 and is right-aligned, with
            // a 6-pixel top margin separating the rows.
            System.Windows.Controls.Grid.SetColumn(right, fits ? 1 : 0);
            System.Windows.Controls.Grid.SetColumnSpan(right, fits ? 1 : 2);
            right.HorizontalAlignment = fits ? System.Windows.HorizontalAlignment.Left
                                             : System.Windows.HorizontalAlignment.Right;
            right.Margin = fits ? new System.Windows.Thickness(12, 0, 0, 0)
                                : new System.Windows.Thickness(0, 6, 0, 0);
        };
    }
}
