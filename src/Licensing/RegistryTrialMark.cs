using Microsoft.Win32;

namespace Zahvat.Licensing;

/// <summary>Копия начала пробы в реестре HKCU. Значение, которое нельзя прочитать, считается отсутствующим.</summary>
internal sealed class RegistryTrialMark : ITrialMark
{
    private const string KeyPath = @"Software\brivelor\Zahvat";
    private const string Name = "TrialStart";
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";   //'T','Z' — буквально; фиксированный формат, не зависит от настроек культуры

    /// <summary>Парсинг строгий: любое значение не в формате Format считается отсутствием копии.</summary>
    public DateTime? Read()
    {
        // A missing key or value returns null, the same as no copy.
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // AssumeUniversal with AdjustToUniversal yields a UTC DateTime, matching the UTC times in
        // the file.
        return key?.GetValue(Name) is string s
            && DateTime.TryParseExact(s, Format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
            ? dt
            : null;
    }

    public void Write(DateTime startUtc)
    {
        // CreateSubKey also opens an existing key, and the value is overwritten.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
        key.SetValue(Name, startUtc.ToUniversalTime().ToString(Format, System.Globalization.CultureInfo.InvariantCulture));
    }
}
