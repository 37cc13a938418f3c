using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.Views;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Ekran turunun kurulumu ve ortak yardımcıları: bekleme, pencere boyutu, ekran görüntüsü. Tur yalnız
/// demo modunda, bir çıktı klasörü verildiğinde çalışır.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private readonly IServiceProvider _services;
    private readonly ShellWindow _window;
    private readonly string? _outputDirectory;
    private readonly ILogger? _logger;

    public ScreenCaptureTour(IServiceProvider services, ShellWindow window, string? outputDirectory, ILogger? logger)
    {
        _services = services;
        _window = window;
        _outputDirectory = outputDirectory;
        _logger = logger;
    }

    /// <summary>İstenen yakalama boyutu (komut satırından); verilmezse turun kendi boyutları kullanılır.</summary>
    public (int Width, int Height)? CaptureSize { get; init; }

    /// <summary>Bekler, sonra arayüzün bir çizim turu tamamlamasını bekler.</summary>
    private async Task DelayAsync(int milliseconds)
    {
        await Task.Delay(milliseconds);
        await _window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
    }

    private async Task ResizeAsync(double width, double height)
    {
        _window.WindowState = WindowState.Normal;
        _window.Width = width;
        _window.Height = height;
        await DelayAsync(600);
    }

    /// <summary>Yakalamadan önce kabuğun güncel sayfasını yerleştirir.</summary>
    private void PrepareShell(ShellViewModel shell) => _window.UpdateLayout();

    /// <summary>Pencerenin içeriğini çıktı klasörüne "&lt;ad&gt;.png" olarak yazar; klasör yoksa bir şey yazmaz.</summary>
    private Task CaptureAsync(string name)
    {
        if (_outputDirectory is null) return Task.CompletedTask;
        var root = _window.Content as FrameworkElement ?? _window;
        var width = (int)Math.Ceiling(root.ActualWidth);
        var height = (int)Math.Ceiling(root.ActualHeight);
        if (width <= 0 || height <= 0) return Task.CompletedTask;
        Directory.CreateDirectory(_outputDirectory);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var path = Path.Combine(_outputDirectory, name + ".png");
        using (var stream = File.Create(path)) encoder.Save(stream);
        _logger?.LogInformation("Ekran görüntüsü: {Path}", path);
        return Task.CompletedTask;
    }
}
