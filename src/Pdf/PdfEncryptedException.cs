/*
 * Defines the exception raised when a PDF is password-protected or encrypted.
 */
using System;

namespace Zahvat.Pdf;

/// <summary>PDF защищён паролем — последовательный поток не извлечь.</summary>
internal sealed class PdfEncryptedException : Exception
{
    public PdfEncryptedException() : base("PDF защищён паролем или шифрованием") { }
}
