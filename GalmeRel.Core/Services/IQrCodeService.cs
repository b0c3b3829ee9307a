namespace GalmeRel.Core.Services;

/// <summary>
/// Generování QR kódů.
/// </summary>
public interface IQrCodeService
{
    /// <summary>
    /// Vygeneruje QR kód v formátu PNG pro daný text.
    /// </summary>
    /// <param name="text">Text k zakódování.</param>
    /// <param name="pixelsPerModule">Velikost jednoho modulu v pixelech.</param>
    /// <returns>Bajty výsledného PNG obrazu.</returns>
    byte[]? GenerateQrPng(string text, int pixelsPerModule = 10);
}
