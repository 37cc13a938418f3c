using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Table QR cards to print: one A6 card per page, or four A6 cards on an A4 page.</summary>
public static class QrCardPdf
{
    private const double A6W = 297.64, A6H = 419.53;

    public static byte[] Create(IReadOnlyList<QrCardItem> items, QrCardBranding brand, QrCardLayout layout, int dpi)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Masa QR kartları";
        doc.Info.Author = brand.BusinessName;
        var perPage = layout == QrCardLayout.A4FourUp ? 4 : 1;
        var color = ParseColor(brand.PrimaryColor);
        var logo = brand.Logo is { Length: > 0 } bytes ? XImage.FromStream(new MemoryStream(bytes)) : null;
        for (var start = 0; start < items.Count; start += perPage)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(perPage == 1 ? A6W : A6W * 2);
            page.Height = XUnit.FromPoint(perPage == 1 ? A6H : A6H * 2);
            using var gfx = XGraphics.FromPdfPage(page);
            for (var i = 0; i < perPage && start + i < items.Count; i++)
            {
                DrawCard(gfx, items[start + i], brand, logo, color, (i % 2) * A6W, (i / 2) * A6H, dpi);
            }
        }

        using var stream = new MemoryStream();
        doc.Save(stream, false);
        return stream.ToArray();
    }

    private static void DrawCard(XGraphics gfx, QrCardItem item, QrCardBranding brand, XImage? logo, XColor color, double x, double y, int dpi)
    {
        var pen = new XPen(XColors.LightGray, 0.5) { DashStyle = XDashStyle.Dash };
        gfx.DrawRectangle(pen, x + 4, y + 4, A6W - 8, A6H - 8);
        var brush = new XSolidBrush(color);
        var top = y + 24;
        if (logo is not null)
        {
            var h = 40.0;
            var w = h * logo.PixelWidth / Math.Max(1, logo.PixelHeight);
            gfx.DrawImage(logo, x + (A6W - w) / 2, top, w, h);
            top += h + 8;
        }

        gfx.DrawString(brand.BusinessName, new XFont("Segoe UI", 14, XFontStyleEx.Bold), brush,
            new XRect(x, top, A6W, 20), XStringFormats.TopCenter);
        top += 28;

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(item.Url, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(Math.Max(4, dpi / 30));
        using var qr = XImage.FromStream(new MemoryStream(png));
        var size = A6W - 100;
        gfx.DrawImage(qr, x + (A6W - size) / 2, top, size, size);
        top += size + 10;

        gfx.DrawString(item.TableName, new XFont("Segoe UI", 18, XFontStyleEx.Bold), XBrushes.Black,
            new XRect(x, top, A6W, 24), XStringFormats.TopCenter);
        top += 26;
        if (!string.IsNullOrWhiteSpace(item.AreaName))
        {
            gfx.DrawString(item.AreaName, new XFont("Segoe UI", 10), XBrushes.Gray, new XRect(x, top, A6W, 14), XStringFormats.TopCenter);
            top += 16;
        }

        gfx.DrawString("Menü ve sipariş için okutun", new XFont("Segoe UI", 9), brush, new XRect(x, top, A6W, 14), XStringFormats.TopCenter);
    }

    private static XColor ParseColor(string? hex) =>
        hex is { Length: 7 } h && h[0] == '#' && int.TryParse(h[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF)
            : XColors.Black;
}
