namespace Zahvat;

/// <summary>Сочетание клавиш: виртуальный код Win32 и модификаторы (Alt 1, Ctrl 2, Shift 4, Win 8).</summary>
internal sealed class Hotkey
{
	/// <summary>Код VK; 0 — клавиша не задана.</summary>
	public int Key { get; set; }
	public int Mods { get; set; }

	public Hotkey() { }
	public Hotkey(int vk, int mods) { Key = vk; Mods = mods; }

	/// <summary>Текст для трея, кнопок и сообщений: «Ctrl+Shift+PrtSc».</summary>
	public override string ToString()
	{
		if (Key == 0) return "не задано";
		var s = "";
		if ((Mods & 8) != 0) s += "Win+";
		if ((Mods & 2) != 0) s += "Ctrl+";
		if ((Mods & 1) != 0) s += "Alt+";
		if ((Mods & 4) != 0) s += "Shift+";
		return s + Name(Key);
	}

	private static string Name(int vk) => vk switch
	{
		>= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
		>= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
		>= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
		0x2C => "PrtSc",
		0x1B => "Esc",
		0x20 => "Пробел",
		0x25 => "←", 0x26 => "↑", 0x27 => "→", 0x28 => "↓",
		0x24 => "Home", 0x23 => "End", 0x21 => "PgUp", 0x22 => "PgDn", 0x2D => "Ins", 0x2E => "Del",
		_ => "0x" + vk.ToString("X2"),
	};
}
