using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Preview;
using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Templates;

namespace Galvotec.Tests.Printing;

public class EscPosTicketTests
{
    private static readonly DateTimeOffset At = new(2025, 3, 14, 19, 30, 0, TimeSpan.FromHours(3));

    [Fact]
    public void Receipt_renders_turkish_letters_in_windows_1254_and_ends_with_a_partial_cut()
    {
        var bill = new BillReceiptModel
        {
            BusinessName = "Köşe Büfe",
            TableName = "Masa 5",
            CheckNo = "42",
            PrintedAt = At,
            Lines = [new BillLine { Name = "Çay", Quantity = 2, UnitPrice = 15m }],
            Payments = [new AmountLine("Nakit", 30m)],
        };
        var profile = new PrinterProfile { CodePage = PrinterCodePage.Pc1254, CutMode = PrinterCutMode.Partial, FeedLinesBeforeCut = 4 };

        var bytes = EscPosRenderer.Render(BillReceiptTemplate.Build(bill), profile);

        // ESC @, FS ., ESC t 48 (PC1254)
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, 48 }, bytes[..7]);
        // "MÜŞTERİ HESAP FİŞİ" centred: Ü=DC, Ş=DE, İ=DD in 1254.
        Assert.True(Find(bytes, [0x1B, 0x61, 1, (byte)'M', 0xDC, 0xDE, (byte)'T', (byte)'E', (byte)'R', 0xDD]) > 0);
        Assert.True(Find(bytes, [(byte)'F', 0xDD, 0xDE, 0xDD]) > 0);
        // The grand total is bold and GS ! 0x11 (double width and height).
        Assert.True(Find(bytes, [0x1B, 0x45, 1, 0x1D, 0x21, 0x11]) > 0);
        // GS V 66 4: feed four lines, then partial cut, as the last command.
        Assert.Equal(new byte[] { 0x1D, 0x56, 66, 4 }, bytes[^4..]);
        Assert.Contains(EscPosPreview.RenderLines(bytes, 48, PrinterCodePage.Pc1254), l => l.TrimStart().StartsWith("Çay"));
    }

    [Fact]
    public void Kitchen_ticket_renders_in_cp857_and_beeps_before_a_full_cut()
    {
        var ticket = new KitchenTicketModel
        {
            Station = "Izgara",
            TableName = "7",
            WaiterName = "Ayşe",
            CreatedAt = At,
            Items = [new KitchenItem { Name = "Şiş köfte", Quantity = 2 }],
        };
        var profile = new PrinterProfile
        {
            CodePage = PrinterCodePage.Cp857, BeepStyle = PrinterBeepStyle.Standard, CutMode = PrinterCutMode.Full, FeedLinesBeforeCut = 3,
        };

        var bytes = EscPosRenderer.Render(KitchenTicketTemplate.Build(ticket), profile);

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, 13 }, bytes[..7]);
        // "2 x Şiş köfte" in CP857 (Ş=9E, ş=9F, ö=94), bold and double height.
        Assert.True(Find(bytes, [0x1B, 0x45, 1, 0x1D, 0x21, 0x01, (byte)'2', (byte)' ', (byte)'x', (byte)' ', 0x9E, (byte)'i', 0x9F, (byte)' ', (byte)'k', 0x94]) > 0);
        // ESC B 2 3 (beep), then GS V 65 3 (feed and full cut).
        Assert.Equal(new byte[] { 0x1B, 0x42, 2, 3, 0x1D, 0x56, 65, 3 }, bytes[^8..]);
        // An item without a note or course prints no empty "NOT:" or "-- --" line.
        var lines = EscPosPreview.RenderLines(bytes, 48, PrinterCodePage.Cp857);
        Assert.DoesNotContain(lines, l => l.Contains("NOT") || l.Contains("--  --"));
        Assert.Contains(lines, l => l.Contains("MASA 7"));
    }

    [Fact]
    public void Text_as_image_prints_turkish_lines_as_raster_that_the_preview_reads_back()
    {
        var profile = new PrinterProfile { PaperWidth = PrinterPaperWidth.Mm58, TextAsImage = true };
        var doc = new PrintDocument("t").Text("Kasa").Text("Gün sonu: 1.250,00 ₺", bold: true);

        var bytes = EscPosRenderer.Render(doc, profile);

        Assert.True(Find(bytes, "Kasa\n"u8.ToArray()) > 0);
        Assert.True(Find(bytes, [0x1D, 0x76, 0x30, 0x00]) > 0);
        Assert.Equal(-1, Find(bytes, "Gün"u8.ToArray()));
        Assert.Equal(["Kasa", "Gün sonu: 1.250,00 ₺"], EscPosPreview.RenderLines(bytes, profile.Width));
    }

    private static int Find(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle);
}
