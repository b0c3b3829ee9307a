using GalmeRel.Core.Services;
using QRCoder;

namespace GalmeRel.App.Services;

/// <summary>
/// Generátor QR kódu PNG — QRCoder.
/// </summary>
public class QrCodeService : IQrCodeService
{
    public byte[]? GenerateQrPng(string text, int pixelsPerModule = 10)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            using var generator = new QRCodeGenerator();
            // Error correction level M restores about 15 % of damaged modules.
            using var qrData = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(qrData);
            // The PNG is pixelsPerModule pixels per module, so a 25-module code at 10 gives 250 px
            // plus the quiet zone.
            return png.GetGraphic(pixelsPerModule);
        }
        catch
        {
            // QRCoder vyhodil výjimku — raději bez QR než spadlý PDF.
            return null;
        }
    }
}
