/*
 * Hosts an image view and a PDF view stacked in one grid cell, plus an error panel and a status
 * row. Open loads files on a worker thread after the window's screen scale is known, and uses the
 * _openGen counter so that only the newest request is shown. Show switches the visible surface and
 * disposes the previous PDF. The folder listing drives left/right navigation, and OnKey routes
 * keys to the active surface or to the PDF scrolling methods.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Zahvat.Viewer;

/// <summary>Окно просмотра картинок и PDF: листание папки, масштаб, поворот, переход в редактор.</summary>
internal sealed class ViewerWindow : Window
{
    private readonly Action<LoadedImage> _edit;
    private readonly ImageView _image = new();
    /// <summary>
    /// PdfView receives a callback that simply delegates page rendering to the document's own
    /// RenderAsync.
    /// </summary>
    private readonly PdfView _pdf = new((doc, p, w, h) => doc.RenderAsync(p, w, h));
    private readonly StackPanel _error = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520 };
    private readonly TextBlock _errorTitle = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _errorDetail = new() { Margin = new Thickness(0, 8, 0, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { Margin = new Thickness(14, 6, 14, 8), TextTrimming = TextTrimming.CharacterEllipsis };
    // Загрузка ждёт окна: масштаб экрана известен только после SourceInitialized.
    private readonly TaskCompletionSource _sourceReady = new();

    private IViewSurface _view;
    private LoadedImage? _current;
    private string? _path;
    private string? _folder;
    private List<string> _files = [];
    /// <summary>
    /// _openGen is incremented by every Open and by closing. Each load compares its captured value
    /// after every await, and a mismatch means its result is stale.
    /// </summary>
    private int _openGen;

    public ViewerWindow(Action<LoadedImage> edit)
    {
        _edit = edit;
        _view = _image;
        Title = "Захват";
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Palette.Brush(Palette.Bg);
        Foreground = Palette.Brush(Palette.Text);
        FontFamily = FontStore.Manrope;

        _errorDetail.Foreground = Palette.Brush(Palette.Muted);
        _status.Foreground = Palette.Brush(Palette.Muted);
        _error.Children.Add(_errorTitle);
        _error.Children.Add(_errorDetail);
        _error.Visibility = Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the PDF view in layout while it is invisible.
        _pdf.Visibility = Visibility.Hidden;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The image view, PDF view and error panel all sit in row 0 and overlap. Row 1 is the
        // auto-height status line.
        grid.Children.Add(_image);
        grid.Children.Add(_pdf);
        grid.Children.Add(_error);
        Grid.SetRow(_status, 1);
        grid.Children.Add(_status);
        Content = grid;

        foreach (IViewSurface v in new IViewSurface[] { _image, _pdf })
        {
            v.ViewChanged += UpdateStatus;
            v.NavigateRequested += Navigate;
        }
        _pdf.PageChanged += UpdateStatus;
        // PreviewKeyDown lets the window see keys before the child views handle them.
        PreviewKeyDown += OnKey;
    }

    /// <summary>Открыть файл; более поздний вызов отменяет результат прежнего.</summary>
    public async void Open(string path)
    {
        int gen = ++_openGen;
        _path = path;
        Title = Path.GetFileName(path) + " — Захват";
        var dir = Path.GetDirectoryName(path);
        // The folder is re-read when the directory changes or when the file is missing from the
        // cached list, for example a newly created file. The comparison ignores case.
        if (dir != _folder || !_files.Exists(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase))) ReadFolder(dir);
        await _sourceReady.Task;
        // Suppose the user opens A and then B before A's wait ends. A holds gen 1 while _openGen
        // is 2, so A stops here and only B continues.
        if (gen != _openGen) return;
        LoadedImage li;
        try { li = await Task.Run(() => ImageLoader.Load(path)); }
        catch (Exception ex)
        {
            if (gen != _openGen) return;
            App.Log($"Просмотр: файл не открылся — {ex.GetType().Name} 0x{ex.HResult:X8}");
            var (title, detail) = ViewRules.OpenError(ex, path);
            // Show(null) clears both views and disposes the old PDF. It also collapses the error
            // panel, so the panel is made visible only afterwards.
            Show(null);
            _errorTitle.Text = title;
            _errorDetail.Text = detail;
            _error.Visibility = Visibility.Visible;
            return;
        }
        // A stale load that produced a PDF must dispose it here, because nothing else references
        // it.
        if (gen != _openGen) { li.Pdf?.Dispose(); return; }
        Show(li);
    }

    // Показать загруженное (или ничего) в нужном просмотре; прежний PDF закрывается.
    private void Show(LoadedImage? li)
    {
        // The previous PDF is disposed only after both views have been given their new content.
        var old = _current?.Pdf;
        _current = li;
        _error.Visibility = Visibility.Collapsed;
        _view = li?.IsPdf == true ? _pdf : _image;
        _image.Visibility = _view == _image ? Visibility.Visible : Visibility.Hidden;
        _pdf.Visibility = _view == _pdf ? Visibility.Visible : Visibility.Hidden;
        if (li == null) { _image.Clear(); _pdf.Clear(); }
        else if (li.IsPdf) { _image.Clear(); _pdf.Show(li.Pdf, li.Bitmap); }
        else { _pdf.Clear(); _image.Show(li); }
        old?.Dispose();
        UpdateStatus();
    }

    /// <summary>Спросить файл и открыть его.</summary>
    public void AskOpen()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Открыть картинку",
            Filter = "Картинки и PDF|" + string.Join(";", ViewRules.Extensions.Select(e => "*" + e)) + "|Все файлы|*.*",
            InitialDirectory = _folder ?? "",
        };
        if (dlg.ShowDialog(this) == true) Open(dlg.FileName);
    }

    /// <summary>Правка показанного файла сохранена: перечитать папку и показать сохранённое.</summary>
    public void FileSaved(string path)
    {
        // The folder is re-read unconditionally because the saved file may be new. Open's own
        // check then finds it in the fresh list.
        ReadFolder(Path.GetDirectoryName(path));
        Open(path);
    }

    private void ReadFolder(string? dir)
    {
        _folder = dir;
        // Any enumeration failure leaves an empty list, so navigation simply does nothing.
        try { _files = dir == null ? [] : ViewRules.FolderOrder(Directory.EnumerateFiles(dir)); }
        catch (Exception ex) { _files = []; App.Log("Просмотр: папка не прочиталась — " + ex.GetType().Name); }
    }

    // Соседний файл папки; по краям списка — стоп, без перехода по кругу.
    private void Navigate(int dir)
    {
        int i = _files.FindIndex(f => string.Equals(f, _path, StringComparison.OrdinalIgnoreCase));
        // If the current file is not in the list, or the step would leave either end of the list,
        // nothing happens.
        if (i < 0 || i + dir < 0 || i + dir >= _files.Count) return;
        Open(_files[i + dir]);
    }

    private async void EditCurrent()
    {
        var li = _current;
        if (li == null) return;
        // Images go to the editor as they are. For a PDF, the current page is rendered at its
        // PageSize and passed on as a LoadedImage produced by WithBitmap.
        if (!li.IsPdf) { _edit(li); return; }
        int page = _pdf.CurrentPage;
        var (w, h) = ImageLoader.PageSize(li.Pdf, page);
        var bmp = await li.Pdf.RenderAsync(page, w, h);
        _edit(li.WithBitmap(bmp, page, w, h));
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // The scrolling keys below apply only while the PDF view is active and holds a document.
        // Otherwise they fall through to default.
        bool pdf = _view == _pdf && _current != null;
        switch (e.Key)
        {
            case Key.OemPlus or Key.Add: _view.SetZoom(ViewRules.ZoomStep(_view.Zoom, +1)); break;
            case Key.OemMinus or Key.Subtract: _view.SetZoom(ViewRules.ZoomStep(_view.Zoom, -1)); break;
            case Key.D0 or Key.NumPad0: _view.SetFit(); break;
            case Key.D1 or Key.NumPad1: _view.SetZoom(1); break;
            // Shift reverses the rotation direction.
            case Key.R: _view.Rotate(shift ? -90 : 90); break;
            case Key.O when ctrl: AskOpen(); break;
            case Key.E: EditCurrent(); break;
            case Key.Escape: Close(); break;
            case Key.Left: Navigate(-1); break;
            case Key.Right: Navigate(+1); break;
            case Key.Up when pdf: _pdf.ScrollLines(-1); break;
            case Key.Down when pdf: _pdf.ScrollLines(+1); break;
            case Key.PageUp when pdf: _pdf.ScrollScreens(-1); break;
            case Key.PageDown when pdf: _pdf.ScrollScreens(+1); break;
            case Key.Home when pdf: _pdf.GoToPage(0); break;
            case Key.End when pdf: _pdf.GoToEnd(); break;
            // Unlisted keys return without setting Handled, so they still reach the child views.
            default: return;
        }
        e.Handled = true;
    }

    // Строка состояния: формат, размер, мегапиксели, объём, дата, камера, кадры или страницы, HDR, масштаб.
    private void UpdateStatus()
    {
        var li = _current;
        if (li == null) { _status.Text = ""; return; }
        var parts = new List<string?>
        {
            li.Format, $"{li.Width} × {li.Height}", ViewRules.Megapixels(li.Width, li.Height),
            ViewRules.SizeText(li.FileSize), (li.Taken ?? li.Modified).ToString("g"), li.Camera,
            li.IsPdf ? $"стр. {_pdf.CurrentPage + 1} из {_pdf.PageCount}" : li.Frames > 1 ? $"кадров: {li.Frames}" : null,
            li.Hdr ? "HDR" : null,
            Math.Round(_view.Zoom * 100) + " %",
        };
        // Null and empty parts are dropped. For example, a single-frame non-HDR JPEG shows no
        // page, frame or HDR parts.
        _status.Text = string.Join("  ·  ", parts.Where(p => !string.IsNullOrEmpty(p)));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // DpiScaleX is the screen scale factor, for example 1.5 at 150 %. The loader needs it
        // before the first Open can continue.
        ImageLoader.ScreenScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // TrySetResult does not throw if the source is initialized a second time.
        _sourceReady.TrySetResult();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        ImageLoader.ScreenScale = newDpi.DpiScaleX;
        // PdfView reads page sizes only in Show.
        if (_current?.Pdf is { } doc) _pdf.Show(doc, null);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _openGen++;   // a load still running disposes its own PDF
        // Closing disposes the PDF that is currently shown. A load still in flight sees the bumped
        // generation and disposes its own.
        _current?.Pdf?.Dispose();
    }
}
