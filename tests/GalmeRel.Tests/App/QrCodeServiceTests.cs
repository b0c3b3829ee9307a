/*
 * Builds a SPAYD payment string from a Czech account and amount, renders it to PNG and checks the
 * signature and image width. Empty text gives no image.
 */
using GalmeRel.App.Services;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.App;

public class QrCodeServiceTests
{
    [Fact]
    public void Spayd_payment_becomes_a_png_qr_code()
    {
        var spayd = new SpaydService().GenerateSpaydFromAccount("19-2000145399", "0800", null, 1234.50m, "20260001", null, "Faktura 20260001");
        Assert.StartsWith("SPD*1.0*", spayd);

        var png = new QrCodeService().GenerateQrPng(spayd!, 10);

        Assert.NotNull(png);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png![..8]);
        // IHDR width: (modules + quiet zone) × 10 px; a code holding the SPAYD has more than 21 modules.
        var sirka = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        // sirka is the big-endian IHDR width from bytes 16–19, which follow the 8-byte signature
        // and the chunk's 4-byte length and 4-byte type. A width divisible by 10 confirms the
        // pixel scale.
        Assert.Equal(0, sirka % 10);
        // 21 + 8 is the smallest code plus a four-module quiet zone on each side. For example, a
        // 33-module code gives 410 px, and 41 > 29.
        Assert.True(sirka / 10 > 21 + 8);
    }

    [Fact]
    public void Empty_text_gives_no_image() => Assert.Null(new QrCodeService().GenerateQrPng(""));
}
