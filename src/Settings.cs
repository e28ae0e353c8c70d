using System.Text.Json;
using System.Text.Json.Serialization;
using Zahvat.Capture;

namespace Zahvat;

/// <summary>Настройки пользователя в settings.json; нечитаемый файл откладывается в сторону, берутся умолчания.</summary>
internal sealed class Settings
{
	/// <summary>Папка данных: журнал, лицензия, настройки. ZAHVAT_SETTINGS_DIR — для проверки.</summary>
	public static string Dir => Environment.GetEnvironmentVariable("ZAHVAT_SETTINGS_DIR") is { Length: > 0 } d
		? d
		: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zahvat");

	private static string FilePath => Path.Combine(Dir, "settings.json");
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	public bool RunAsAdmin { get; set; }
	public string? HomeExe { get; set; }
	public Hotkey RegionKey { get; set; } = new(0x2C, 0);
	public Hotkey ScreenKey { get; set; } = new(0x2C, 4);
	public Hotkey ScrollKey { get; set; } = new(0x2C, 2);
	public string? UpdateSeen { get; set; }
	public string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Zahvat");
	public bool IncludeCursor { get; set; }
	public bool Refine { get; set; } = true;
	public bool SaveToFile { get; set; } = true;
	public bool CopyToClipboard { get; set; } = true;
	public bool ShowToast { get; set; } = true;
	public bool MoreOpen { get; set; }
	public HdrMode Hdr { get; set; } = HdrMode.Exact;
	public string? EditorColor { get; set; }
	public List<string> EditorColors { get; set; } = new();
	public int EditorThickness { get; set; } = 4;
	/// <summary>png, jpg, bmp или tiff.</summary>
	public string Format { get; set; } = "png";
	public int JpegQuality { get; set; } = 90;

	/// <summary>Файл не прочитался — взяты умолчания.</summary>
	[JsonIgnore] public bool WasReset { get; private set; }
	/// <summary>Почему не прочитался; null — в файле не было настроек.</summary>
	[JsonIgnore] public Exception? ResetError { get; private set; }
	/// <summary>Копия нечитаемого файла сохранена под именем <see cref="BadFile"/>.</summary>
	[JsonIgnore] public bool BadSaved { get; private set; }
	[JsonIgnore] public string BadFile { get; private set; } = "";
	/// <summary>Расширение файла без точки.</summary>
	[JsonIgnore] public string Extension => Format == "tiff" ? "tif" : Format;

	/// <summary>Прочитать настройки; не бросает.</summary>
	public static Settings Load()
	{
		var path = FilePath;
		try
		{
			if (!File.Exists(path)) return new Settings();
			var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json);
			if (s == null) return Reset(path, null);
			// "null" in the file would leave a hotkey null; callers read them unguarded.
			s.RegionKey ??= new Hotkey();
			s.ScreenKey ??= new Hotkey();
			s.ScrollKey ??= new Hotkey();
			return s;
		}
		catch (Exception ex) { return Reset(path, ex); }
	}

	private static Settings Reset(string path, Exception? error)
	{
		var s = new Settings { WasReset = true, ResetError = error };
		try
		{
			var bad = Path.Combine(Dir, $"settings.bad-{DateTime.Now:yyyyMMdd-HHmmss}.json");
			File.Copy(path, bad, true);
			s.BadSaved = true;
			s.BadFile = Path.GetFileName(bad);
		}
		catch { }
		return s;
	}

	/// <summary>Записать: сначала во временный файл, затем подменить.</summary>
	public void Save()
	{
		Directory.CreateDirectory(Dir);
		var tmp = FilePath + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
		File.Move(tmp, FilePath, true);
	}
}
