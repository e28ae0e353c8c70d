namespace Zahvat.Capture;

/// <summary>Как сводить HDR в SDR: точно (ярче белого — белое) или поджимая блики.</summary>
public enum HdrMode { Exact, Compress }
