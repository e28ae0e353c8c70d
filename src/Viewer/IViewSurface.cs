using System;
using System.Windows;

namespace Zahvat.Viewer;

/// <summary>Общее у просмотра картинки и PDF: масштаб, вписывание, поворот.</summary>
internal interface IViewSurface
{
    int Rotation { get; }
    bool Fit { get; }
    double Zoom { get; }
    event Action? ViewChanged;
    event Action<int>? NavigateRequested;
    void SetFit();
    void SetZoom(double zoom, Point? at = null);
    void ToggleFit(Point? at = null);
    void Rotate(int deg);
    void Clear();
}
