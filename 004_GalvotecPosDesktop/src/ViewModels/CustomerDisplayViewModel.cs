using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// The customer screen: the order, payment and thanks states from the feed, and beside them the
/// business's slides shown in turn.
/// </summary>
public sealed partial class CustomerDisplayViewModel : ObservableObject, IDisposable
{
    private readonly ICustomerDisplayFeed _feed;
    private readonly DispatcherTimer _timer = new();
    private IReadOnlyList<CustomerDisplaySlide> _slides = [];
    private int _slideIndex = -1;

    public CustomerDisplayViewModel(ICustomerDisplayFeed feed)
    {
        _feed = feed;
        _feed.Changed += OnChanged;
        _timer.Tick += (_, _) => Next();
        Apply(feed.Current);
    }

    /// <summary>Width slides are decoded to (0 keeps the picture's own).</summary>
    public int DecodeWidth { get; init; }

    public int DecodeHeight { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSplit))]
    private CustomerDisplayLayout layout = CustomerDisplayLayouts.NewInstallDefault;

    /// <summary>Slides fill the pane (cropped) rather than fit in it.</summary>
    [ObservableProperty]
    private bool imageFill;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsOrder), nameof(IsPayment), nameof(IsThanks))]
    private CustomerDisplayMode mode;

    [ObservableProperty]
    private IReadOnlyList<CustomerDisplayLine> lines = [];

    [ObservableProperty]
    private decimal total;

    [ObservableProperty]
    private decimal savings;

    [ObservableProperty]
    private decimal due;

    [ObservableProperty]
    private PaymentType? paymentType;

    [ObservableProperty]
    private decimal given;

    [ObservableProperty]
    private decimal change;

    [ObservableProperty]
    private CustomerDisplayTotals? totals;

    [ObservableProperty]
    private string? heading;

    [ObservableProperty]
    private string? businessName;

    [ObservableProperty]
    private string? logoPath;

    [ObservableProperty]
    private ImageSource? slideImage;

    [ObservableProperty]
    private string? slideVideo;

    [ObservableProperty]
    private string? thanksQrUrl;

    [ObservableProperty]
    private string? thanksQrLabel;

    public bool IsSplit => Layout == CustomerDisplayLayout.Split;

    public bool IsIdle => Mode == CustomerDisplayMode.Idle;

    public bool IsOrder => Mode == CustomerDisplayMode.Order;

    public bool IsPayment => Mode == CustomerDisplayMode.Payment;

    public bool IsThanks => Mode == CustomerDisplayMode.Thanks;

    public ObservableCollection<CustomerDisplaySlide> Slides { get; } = [];

    /// <summary>The business's name, logo and slides; each picture stays for the given seconds.</summary>
    public void SetMedia(string? businessName, string? logoPath, IReadOnlyList<CustomerDisplaySlide> slides, int imageSeconds)
    {
        BusinessName = businessName;
        LogoPath = logoPath;
        _slides = slides;
        Slides.Clear();
        foreach (var slide in slides) Slides.Add(slide);
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(2, imageSeconds));
        _slideIndex = -1;
        Next();
        if (_slides.Count > 1) _timer.Start(); else _timer.Stop();
    }

    public void SetThanksQr(string? url, string? label)
    {
        ThanksQrUrl = url;
        ThanksQrLabel = label;
    }

    /// <summary>Moves to the next slide; a video is shown by its path, a picture is decoded.</summary>
    public void Next()
    {
        if (_slides.Count == 0)
        {
            SlideImage = null;
            SlideVideo = null;
            return;
        }

        _slideIndex = (_slideIndex + 1) % _slides.Count;
        var slide = _slides[_slideIndex];
        SlideVideo = slide.IsVideo ? slide.Path : null;
        SlideImage = slide.IsVideo ? null : Load(slide.Path);
    }

    public void Dispose()
    {
        _timer.Stop();
        _feed.Changed -= OnChanged;
    }

    private void OnChanged(CustomerDisplayState state) => Apply(state);

    private void Apply(CustomerDisplayState s)
    {
        Mode = s.Mode;
        Lines = s.Lines;
        Total = s.Total;
        Savings = s.Savings;
        Due = s.Due;
        PaymentType = s.PaymentType;
        Given = s.Given;
        Change = s.Change;
        Totals = s.Totals;
        Heading = s.Heading;
    }

    private ImageSource? Load(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            if (DecodeWidth > 0) image.DecodePixelWidth = DecodeWidth;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
        {
            return null;
        }
    }
}
