namespace Zahvat.Editor;

/// <summary>
/// Настройки редактора, которые запоминаются между запусками: последний цвет, толщина и список быстрого выбора цветов.
/// Сохраняет их тот, кто задал Save.
/// </summary>
public sealed class EditorPrefs
{
    public int Color = EditRules.Rgb(229, 72, 77);
    public List<int> Quick = EditorWindow.Swatches.Select(c => EditRules.Rgb(c.R, c.G, c.B)).ToList();
    public int Thickness = 4;
    public Action<EditorPrefs>? Save;

    public static EditorPrefs From(string? color, IEnumerable<string?> quick, int thickness = 0)
    {
        var p = new EditorPrefs();
        // Values outside 1..60, including the default 0, keep the thickness at 4.
        if (thickness is >= 1 and <= 60) p.Thickness = thickness;
        if (EditRules.TryParseHex(color, out var rgb)) p.Color = rgb;
        // Invalid hex is dropped, duplicates are removed and at most seven are kept in order. An
        // empty result keeps the default swatches.
        var list = (quick ?? []).Select(s => EditRules.TryParseHex(s, out var v) ? v : -1).Where(v => v >= 0).Distinct().Take(ColorBar.QuickCount).ToList();
        if (list.Count > 0) p.Quick = list;
        return p;
    }
}
