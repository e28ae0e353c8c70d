/*
 * Styles and the action panel for a fresh capture: three button styles live in one XAML resource
 * dictionary that is parsed on first use and then shared, Build places four buttons that each
 * report their OutputAction through one callback, and ToolbarWrap moves a second action panel
 * below the first when the grid is too narrow for both side by side. Build and ButtonStyle both
 * read styles through the lazily parsed Res, so whichever runs first pays the parse cost.
 * ToolbarWrap relies on the children's last measured sizes, so its decision lags until layout has
 * measured them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Zahvat;

/// <summary>
/// Стили и панель кнопок действий под свежим снимком. Стили задаются словарём ресурсов в XAML,
/// который разбирается один раз при первом обращении.
/// </summary>
internal static class Toolbar
{
    /// <summary>
    /// Three styles keyed Main, Ghost and Close. In Main the storyboard paths address
    /// RenderTransform children by index: [0] must stay the TranslateTransform that hover lifts by
    /// 1 over 0.15 s, and [1] the ScaleTransform that a press shrinks to 0.97 over 0.08 s and a
    /// BackEase releases back to 1 over 0.3 s. Reordering the TransformGroup breaks both
    /// animations. Disabled Main buttons fade to 0.45 opacity and lose the shadow. Ghost and Close
    /// paint a fully transparent background instead of none, so the whole rounded area responds to
    /// the mouse, not just the text or cross.
    /// </summary>
    private const string Styles = """

<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <!--
    Кнопка действия — .btn.btn-plain раздела 0 эскиза «Маркетолога» (образец «Готово», правка 06.10 12:59): 13 px ExtraBold
    белым, отступы 8×14 (+1 — прозрачная рамка), радиус 9; бирюзовый градиент #1C9B98→#117371, кольцо 1 px снаружи
    rgba(53,184,180,.25), тень 0 6 18 rgba(35,176,170,.25) у подложки (буквы не размываются). Наведение — подъём на 1 px,
    нажатие — пружинит. Блика нет — он только у «Снять область». Тот же вид — «Primary» в editor.xaml и viewer.xaml.
  -->
  <Style x:Key='Main' TargetType='Button'>
    <Setter Property='Foreground' Value='White'/>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='FontWeight' Value='ExtraBold'/>
    <Setter Property='Padding' Value='15,9'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Grid x:Name='G' RenderTransformOrigin='0.5,0.5'>
            <Grid.RenderTransform>
              <TransformGroup><TranslateTransform/><ScaleTransform/></TransformGroup>
            </Grid.RenderTransform>
            <Border x:Name='Bg' CornerRadius='9'>
              <Border.Background>
                <LinearGradientBrush StartPoint='0,0' EndPoint='0,1'>
                  <GradientStop Color='#1C9B98' Offset='0'/>
                  <GradientStop Color='#117371' Offset='1'/>
                </LinearGradientBrush>
              </Border.Background>
              <Border.Effect>
                <DropShadowEffect Color='#23B0AA' BlurRadius='18' ShadowDepth='6' Direction='270' Opacity='0.25'/>
              </Border.Effect>
            </Border>
            <Border x:Name='Ring' Margin='-1' CornerRadius='10' BorderBrush='#4035B8B4' BorderThickness='1' IsHitTestVisible='False'/>
            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'
                              TextBlock.LineHeight='20.15' TextBlock.LineStackingStrategy='BlockLineHeight'/>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'>
              <Trigger.EnterActions><BeginStoryboard><Storyboard>
                <DoubleAnimation Storyboard.TargetName='G' Storyboard.TargetProperty='(UIElement.RenderTransform).(TransformGroup.Children)[0].(TranslateTransform.Y)' To='-1' Duration='0:0:0.15'/>
              </Storyboard></BeginStoryboard></Trigger.EnterActions>
              <Trigger.ExitActions><BeginStoryboard><Storyboard>
                <DoubleAnimation Storyboard.TargetName='G' Storyboard.TargetProperty='(UIElement.RenderTransform).(TransformGroup.Children)[0].(TranslateTransform.Y)' To='0' Duration='0:0:0.15'/>
              </Storyboard></BeginStoryboard></Trigger.ExitActions>
            </Trigger>
            <Trigger Property='IsPressed' Value='True'>
              <Trigger.EnterActions><BeginStoryboard><Storyboard>
                <DoubleAnimation Storyboard.TargetName='G' Storyboard.TargetProperty='(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleX)' To='0.97' Duration='0:0:0.08'/>
                <DoubleAnimation Storyboard.TargetName='G' Storyboard.TargetProperty='(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleY)' To='0.97' Duration='0:0:0.08'/>
              </Storyboard></BeginStoryboard></Trigger.EnterActions>
              <Trigger.ExitActions><BeginStoryboard><Storyboard>
                <DoubleAnimation Storyboard.TargetName='G' Storyboard.TargetProperty='(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleX)' To='1' Duration='0:0:0.3'>
                  <DoubleAnimation.EasingFunction><BackEase EasingMode='EaseOut' Amplitude='0.6'/></DoubleAnimation.EasingFunction>
                </DoubleAnimation>
                <DoubleAnimation Storyboard.TargetName='G' Storyboard.TargetProperty='(UIElement.RenderTransform).(TransformGroup.Children)[1].(ScaleTransform.ScaleY)' To='1' Duration='0:0:0.3'>
                  <DoubleAnimation.EasingFunction><BackEase EasingMode='EaseOut' Amplitude='0.6'/></DoubleAnimation.EasingFunction>
                </DoubleAnimation>
              </Storyboard></BeginStoryboard></Trigger.ExitActions>
            </Trigger>
            <Trigger Property='IsEnabled' Value='False'>
              <Setter TargetName='G' Property='Opacity' Value='0.45'/>
              <Setter TargetName='Bg' Property='Effect' Value='{x:Null}'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <!-- Вторая кнопка: те же размеры и радиус, контур #2A3338 без заливки; наведение — фон #1B2226 и рамка ярче. -->
  <Style x:Key='Ghost' TargetType='Button'>
    <Setter Property='Foreground' Value='#C7CFD3'/>
    <Setter Property='FontSize' Value='13'/>
    <Setter Property='FontWeight' Value='Bold'/>
    <Setter Property='Padding' Value='14,8'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Border x:Name='Bg' CornerRadius='9' Background='#00FFFFFF' BorderBrush='#2A3338' BorderThickness='1'>
            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'
                              TextBlock.LineHeight='20.15' TextBlock.LineStackingStrategy='BlockLineHeight'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'>
              <Setter TargetName='Bg' Property='Background' Value='#1B2226'/>
              <Setter TargetName='Bg' Property='BorderBrush' Value='#3A454B'/>
              <Setter Property='Foreground' Value='#E8ECEE'/>
            </Trigger>
            <Trigger Property='IsEnabled' Value='False'>
              <Setter Property='Foreground' Value='#4A5257'/>
              <Setter TargetName='Bg' Property='BorderBrush' Value='#1D2529'/>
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
    /// Cached parsed dictionary; null until the first access through Res.
    /// </summary>
    private static ResourceDictionary _res;
    /// <summary>
    /// Parsed once and reused by every button, so all buttons share the same Style objects. If
    /// parsing throws, _res stays null and the next access tries again.
    /// </summary>
    private static ResourceDictionary Res => _res ??= (ResourceDictionary)XamlReader.Parse(Styles);

    /// <param name="key">Ключ стиля в <see cref="Styles"/>: Main, Ghost или Close.</param>
    public static Style ButtonStyle(string key) => (Style)Res[key];

    /// <summary>
    /// Кнопки под свежим снимком: «Копировать», «Сохранить как…», «Изменить» и основная «Готово».
    /// </summary>
    public static FrameworkElement Build(Action<OutputAction> act)
    {
        // Buttons sit left to right in call order, which is the on-screen order.
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        // left is the gap before this button; main chooses the filled Main style over the outlined
        // Ghost style.
        void Add(string text, string tip, OutputAction a, bool main, double left)
        {
            // The font is set per button rather than in the style, so FontStore loads its fonts
            // (or falls back) when the first toolbar is built.
            Button b = new()
            {
                Content = text, ToolTip = tip,
                Margin = new Thickness(left, 0, 0, 0),
                Style = (Style)Res[main ? "Main" : "Ghost"],
                FontFamily = FontStore.Manrope,
            };
            // The lambda captures this call's a, so each button reports its own action to the
            // single callback act.
            b.Click += (_, _) => act(a);
            panel.Children.Add(b);
        }
        // First button gets no left gap; every later one gets 6, giving even spacing.
        Add("Копировать", "Ctrl+C", OutputAction.Copy, false, 0);
        Add("Сохранить как…", "Ctrl+Shift+S", OutputAction.SaveAs, false, 6);
        Add("Изменить", "Открыть в редакторе: стрелки, текст, скрыть данные (Ctrl+E)", OutputAction.Edit, false, 6);
        // Only the final button uses the Main style; its tooltip lists Enter and double-click
        // because they share OutputAction.Default.
        Add("Готово", "Enter или двойной щелчок", OutputAction.Default, true, 6);
        // The finished row is wrapped by Palette.CardBox with a uniform thickness of 6 on each
        // side.
        return Palette.CardBox(panel, new Thickness(6));
    }
}

/// <summary>
/// Правая панель действий переносится под левую, когда обе не помещаются в ширину сетки.
/// Порог — суммарная желаемая ширина кнопок обеих панелей.
/// </summary>
internal static class ToolbarWrap
{
    /// <summary>Пересчитывает раскладку при каждом изменении ширины сетки.</summary>
    public static void Attach(Grid grid, Panel left, Panel right) =>
        grid.SizeChanged += (_, e) =>
        {
            // Height-only changes cannot affect whether the panels fit side by side, so they are
            // ignored.
            if (!e.WidthChanged) return;
            // Starts at 12 to match the left margin the right panel gets when both share one row.
            double need = 12;   // отступ между панелями
            // DesiredSize comes from the last measure pass; before the first one it is zero, so an
            // early resize can see the panels as fitting.
            foreach (UIElement u in left.Children) need += u.DesiredSize.Width;
            foreach (UIElement u in right.Children) need += u.DesiredSize.Width;
            // Example: left buttons 100 + 120, right buttons 90 + 80 gives need = 12 + 390 = 402;
            // at a grid width of 400 two is false and the right panel wraps, at 402 it stays
            // beside the left one.
            bool two = need <= grid.ActualWidth;
            // Side by side: row 0, column 1. Wrapped: row 1, column 0, spanning both columns so it
            // can use the full width.
            Grid.SetRow(right, two ? 0 : 1);
            Grid.SetColumn(right, two ? 1 : 0);
            Grid.SetColumnSpan(right, two ? 1 : 2);
            // When wrapped, right alignment keeps the panel at the same edge it occupied before
            // moving down.
            right.HorizontalAlignment = two ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // The 12 left gap applies only beside the left panel; once wrapped it becomes a 6 gap
            // above.
            right.Margin = two ? new Thickness(12, 0, 0, 0) : new Thickness(0, 6, 0, 0);
        };
}
