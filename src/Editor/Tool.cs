namespace Zahvat.Editor;

/// <summary>Инструменты редактора; холст начинает со стрелки.</summary>
internal enum Tool { Arrow, Line, Pencil, Rect, Ellipse, Marker, Text, Step, Blur, Fill, Crop, Pick }
