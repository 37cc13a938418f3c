namespace Galvotec.Pos.Printing.EscPos;

using System.Text;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Text;

/// <summary>
/// ESC/POS akış oluşturucu. Metin seçili kod sayfasıyla kodlanır (CP857 varsayılan).
/// </summary>
public sealed class EscPosBuilder
{
    private readonly List<byte> _buffer;

    public EscPosBuilder(PrinterCodePage codePage = PrinterCodePage.Cp857)
    {
        _buffer = new List<byte>(1024);
        CodePage = codePage;
    }

    public PrinterCodePage CodePage { get; private set; }

    public int Length => _buffer.Count;

    public EscPosBuilder Raw(params byte[] bytes)
    {
        _buffer.AddRange(bytes);
        return this;
    }

    /// <summary>İçeriğe başlamadan önerilen sıfırlama: ESC @ + FS .</summary>
    public EscPosBuilder Initialize() => Raw(EscPosCommands.Initialize).Raw(EscPosCommands.CancelKanji);

    /// <summary>Seçili kod sayfasını değiştirir; <paramref name="commandNumber"/> modele özeldir (varsayılan: <see cref="TurkishCodePages"/>).</summary>
    public EscPosBuilder SelectCodePage(PrinterCodePage page, byte? commandNumber = null)
    {
        CodePage = page;
        return Raw(EscPosCommands.SelectCodePage(
            commandNumber ?? TurkishCodePages.DefaultEscPosNumber(page)));
    }

    public EscPosBuilder Align(TextAlign align) => Raw(EscPosCommands.Align(align));

    public EscPosBuilder Bold(bool on = true) => Raw(EscPosCommands.Bold(on));

    public EscPosBuilder Underline(bool on = true) => Raw(EscPosCommands.Underline(on));

    /// <summary>GS B — ters (siyah zeminde beyaz) baskı.</summary>
    public EscPosBuilder Inverse(bool on = true) => Raw(EscPosCommands.Inverse(on));

    public EscPosBuilder Size(TextSize size) => Raw(EscPosCommands.Size(size));

    /// <summary>Metni satır sonu olmadan gönderir.</summary>
    public EscPosBuilder Text(string text)
    {
        // Characters go through the builder's CodePage, so a SelectCodePage call must come before
        // text meant for the new page.
        TurkishCodePages.Encode(text, CodePage, _buffer);
        return this;
    }

    /// <summary>Metni gönderip satır sonu ekler.</summary>
    public EscPosBuilder Line(string text = "")
        => Text(text).NewLine();

    /// <summary>LF baytı ekler.</summary>
    public EscPosBuilder NewLine()
    {
        _buffer.Add(0x0A);
        return this;
    }

    public EscPosBuilder Feed(int lines) => Raw(EscPosCommands.FeedLines(lines));

    /// <summary>Karakter genişliğine göre ayraç satırı.</summary>
    public EscPosBuilder Separator(int width, char c = '-')
        => Line(TextLayout.Separator(width, c));

    /// <summary>İki sütunlu satır(lar) gönderir.</summary>
    public EscPosBuilder Columns(string left, string right, int width)
    {
        foreach (string row in TextLayout.TwoColumns(left, right, width))
        {
            Line(row);
        }

        return this;
    }

    /// <summary>
    /// Model 2 GS ( k QR — fn 65/67/69/80/81.
    /// Veri en çok 7089 baytlık (UTF-8) binary alandır; makbuz için kısa metin önerilir.
    /// </summary>
    public EscPosBuilder QrCode(string data, int moduleSize = 6, QrErrorLevel level = QrErrorLevel.M)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        if (bytes.Length is < 1 or > 7089)
        {
            throw new ArgumentOutOfRangeException(nameof(data), "QR verisi 1–7089 bayt olmalı.");
        }

        // Function 65 chooses model 2; function 67 sets module size; function 69 sets error
        // correction.
        Raw([0x1D, (byte)'(', (byte)'k', 4, 0, (byte)'1', (byte)'A', (byte)'2', 0]);
        Raw([0x1D, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'C', (byte)Math.Clamp(moduleSize, 1, 16)]);
        Raw([0x1D, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'E', (byte)level]);
        // The stored length counts the 3 bytes cn, fn, m as well as the data, sent low byte first:
        // 300 bytes gives 303, written as 0x2F 0x01.
        int storeLength = bytes.Length + 3;
        Raw([0x1D, (byte)'(', (byte)'k', (byte)(storeLength & 0xff), (byte)(storeLength >> 8), (byte)'1', (byte)'P', (byte)'0']);
        Raw(bytes);
        // Function 81 prints the symbol held by the earlier store; without the store it has
        // nothing to print.
        return Raw([0x1D, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'Q', (byte)'0']);
    }

    /// <summary>Hazırlanmış bitmap'i GS v 0 ile basar.</summary>
    public EscPosBuilder RasterImage(MonoBitmap image)
    {
        int bpr = image.BytesPerRow;
        // Mode 0 is normal density; width is in bytes per row, height in dots, both little-endian
        // 16-bit.
        Raw([0x1D, (byte)'v', (byte)'0', 0,
            (byte)(bpr & 0xff), (byte)(bpr >> 8),
            (byte)(image.Height & 0xff), (byte)(image.Height >> 8)]);
        return Raw(image.Data);
    }

    /// <summary>GS h (yükseklik), GS w (modül gen.), GS H (okunur metin konumu), GS k (tür).</summary>
    public EscPosBuilder Barcode(BarcodeType type, string data, int height = 80, int moduleWidth = 2,
        BarcodeHriPosition hri = BarcodeHriPosition.Below)
    {
        Raw([0x1D, (byte)'h', (byte)Math.Clamp(height, 1, 255)]);
        Raw([0x1D, (byte)'w', (byte)Math.Clamp(moduleWidth, 2, 6)]);
        Raw([0x1D, (byte)'H', (byte)hri]);

        byte k;
        byte[] payload;
        switch (type)
        {
            case BarcodeType.Ean13:
                // 12 digits lets the printer add the check digit; 13 is sent as given.
                if (data.Length is not (12 or 13) || !data.All(char.IsAsciiDigit))
                {
                    throw new ArgumentException("EAN-13 için 12 ya da 13 rakam gerekir.", nameof(data));
                }

                // k values 67, 69 and 73 are the GS k form B with a length byte.
                k = 67;
                payload = Encoding.ASCII.GetBytes(data);
                break;
            case BarcodeType.Code39:
                k = 69;
                payload = Encoding.ASCII.GetBytes(data.ToUpperInvariant());
                break;
            default:
                // Code128: {B kod kümesi seçimi.
                k = 73;
                // The {B prefix counts toward the payload length, so Code128 data can hold at most
                // 253 characters.
                payload = [.. "{B"u8, .. Encoding.ASCII.GetBytes(data)];
                break;
        }

        // The length goes in a single byte, so payloads over 255 cannot be sent.
        if (payload.Length > 255)
        {
            throw new ArgumentException("Barkod verisi çok uzun.", nameof(data));
        }

        Raw([0x1D, (byte)'k', k, (byte)payload.Length]);
        return Raw(payload);
    }

    public EscPosBuilder Cut(bool partial = true, int feedLines = 0) => Raw(EscPosCommands.Cut(partial, feedLines));

    /// <summary>Çekmece itme darbesi (pin 0/1). Modele göre etki etmeyebilir.</summary>
    public EscPosBuilder KickDrawer(int pin = 0) => Raw(EscPosCommands.KickDrawer(pin));

    public EscPosBuilder BeepEscB(int times = 1, int duration = 3) =>
        Raw(EscPosCommands.BeepEscB(times, duration));

    public byte[] ToArray() => _buffer.ToArray();
}
