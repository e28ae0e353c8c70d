/*
 * Dark renderer for the tray menu. A fixed colour table supplies the background, borders,
 * separators and hover fill. Item text is light, dimmed when disabled, and drawn in a muted tone
 * when it starts past the middle of the item.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zahvat;

/// <summary>
/// Тёмное оформление контекстного меню в трее.
/// </summary>
internal sealed class TrayRenderer : ToolStripProfessionalRenderer
{
	private static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(20, 26, 29);
	private static readonly System.Drawing.Color Line = System.Drawing.Color.FromArgb(35, 43, 48);
	private static readonly System.Drawing.Color Hover = System.Drawing.Color.FromArgb(18, 58, 58);

	public TrayRenderer() : base(new Colors())
	{
		// Square corners keep the dark border from showing rounded gaps.
		RoundedEdges = false;
	}

	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
	{
		// Текст правее середины пункта (подсказка) рисуется приглушённым.
		e.TextColor = e.Item.Enabled ? System.Drawing.Color.FromArgb(232, 236, 238) : System.Drawing.Color.FromArgb(90, 100, 105);
		// This check runs after the enabled check, so hint text gets the muted colour even when
		// the item is disabled.
		if (e.TextRectangle.X > e.Item.Width / 2)
		{
			e.TextColor = System.Drawing.Color.FromArgb(138, 150, 156);
		}
		base.OnRenderItemText(e);
	}

	/// <summary>
	/// Every selected and gradient entry uses one flat colour, so hover shows no gradient.
	/// SeparatorLight equals the background, which leaves a single visible separator line.
	/// </summary>
	private sealed class Colors : ProfessionalColorTable
	{
		public override System.Drawing.Color ToolStripDropDownBackground => Bg;
		public override System.Drawing.Color MenuBorder => Line;
		public override System.Drawing.Color MenuItemBorder => Hover;
		public override System.Drawing.Color MenuItemSelected => Hover;
		public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
		public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
		public override System.Drawing.Color SeparatorDark => Line;
		public override System.Drawing.Color SeparatorLight => Bg;
		public override System.Drawing.Color ImageMarginGradientBegin => Bg;
		public override System.Drawing.Color ImageMarginGradientMiddle => Bg;
		public override System.Drawing.Color ImageMarginGradientEnd => Bg;
	}
}
