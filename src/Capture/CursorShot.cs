namespace Zahvat.Capture;

/// <summary>Курсор на момент снимка: левый верхний угол картинки (позиция − горячая точка) и её хэндл.</summary>
internal readonly record struct CursorShot(int X, int Y, nint Handle);
