namespace Zahvat.Viewer;

/// <summary>
/// AVIF с colr/nclx и matrix_coefficients = 0, который не удалось раскрыть.
/// </summary>
public sealed class GbrAvifException : NotSupportedException
{
    public GbrAvifException(string why, Exception? inner = null)
        : base("AVIF с matrix_coefficients = 0: " + why, inner) { }
}

/// <summary>
/// PDF защищён паролем.
/// </summary>
public sealed class PdfPasswordException : Exception
{
    /// <summary>
    /// The caller's HRESULT is stored on the exception, but OpenError matches on the type, so the
    /// message is the same whatever the code.
    /// </summary>
    public PdfPasswordException(int hr) : base("PDF защищён паролем") => HResult = hr;
}

/// <summary>
/// PDF не открылся: файл повреждён или это не PDF.
/// </summary>
public sealed class PdfBrokenException : Exception
{
    public PdfBrokenException(int hr, string where) : base("PDF не открылся: " + where) => HResult = hr;
}
