/*
 * Builds editor preferences from saved strings, starting from defaults and overriding each only
 * with valid input. Thickness must lie in 1..60, so the default argument of 0 keeps 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;

namespace Zahvat.Editor;

// Настройки редактора: текущий цвет, быстрые цвета и толщина линии.
public sealed class EditorPrefs
{
	public Action<EditorPrefs>? Save;

	public int Color = EditRules.Rgb(0xE5, 0x48, 0x4D);
	public List<int> Quick = EditorWindow.Swatches.Select(c => EditRules.Rgb(c.R, c.G, c.B)).ToList();
	public int Thickness = 4;

	public static EditorPrefs From(string? color, IEnumerable<string>? quick, int thickness = 0)
	{
		var p = new EditorPrefs();
		if (thickness is >= 1 and <= 60) p.Thickness = thickness;

		if (EditRules.TryParseHex(color, out var c)) p.Color = c;
		// Unparsed entries become -1 and are dropped. Distinct runs before Take(7), so repeats do
		// not use up slots, and an empty result keeps the default swatches.
		var q = (quick ?? Enumerable.Empty<string>()).Select(s => EditRules.TryParseHex(s, out var v) ? v : -1)
			.Where(v => v >= 0).Distinct().Take(7).ToList();
		if (q.Count > 0) p.Quick = q;
		return p;
	}
}
