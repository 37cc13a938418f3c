/*
 * Code-behind keeps one CustomerDisplayViewModel subscribed and reacts to its changes: slide
 * images cross-fade between two Image elements, and the panel for the new mode plays an entry
 * animation. Attach alone subscribes and unsubscribes, driven by DataContext changes, Loaded and
 * Unloaded. Animations run only while the model is split and the view is visible, and when a video
 * ends or fails the model moves to its next item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Views;

public partial class CustomerDisplaySplitView : UserControl
{
    /// <summary>
    /// The model currently subscribed to; null after unload.
    /// </summary>
    private CustomerDisplayViewModel? _vm;

    public CustomerDisplaySplitView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) => Attach(e.NewValue as CustomerDisplayViewModel);
        // Unloading drops the subscription, and Loaded restores it for the same DataContext.
        Unloaded += (_, _) => Attach(null);
        Loaded += (_, _) => Attach(DataContext as CustomerDisplayViewModel);
    }

    private void Attach(CustomerDisplayViewModel? vm)
    {
        // The same instance is a no-op, so a Loaded that follows a DataContextChanged does not
        // subscribe twice.
        if (ReferenceEquals(vm, _vm)) return;

        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (vm is null) return;

        vm.PropertyChanged += OnVmChanged;
        // The current image appears without a fade on attach.
        ShowImage(vm.SlideImage, animate: false);
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var vm = _vm;
        if (vm is null) return;

        switch (e.PropertyName)
        {
            case nameof(CustomerDisplayViewModel.SlideImage):
                ShowImage(vm.SlideImage, animate: vm.IsSplit && IsVisible);
                break;

            case nameof(CustomerDisplayViewModel.Mode):
                // The first matching flag wins, checked in the order idle, thanks, payment, order.
                if (vm.IsSplit && IsVisible)
                {
                    if (vm.IsIdle)
                        MotionPolicy.Enter(IdlePanel, MotionPolicy.PanelFade, dx: 0, dy: 16);
                    else if (vm.IsThanks)
                        MotionPolicy.Enter(ThanksPanel, MotionPolicy.PanelFade, dx: 0, dy: 16);
                    else if (vm.IsPayment)
                        MotionPolicy.Enter(PaymentCard, MotionPolicy.PanelFade, dx: 0, dy: 12);
                    else if (vm.IsOrder)
                        MotionPolicy.FadeIn(BillPanel, MotionPolicy.PanelFade);
                }
                break;
        }
    }

    // ------------------------------------------------------------------ slide

    private void ShowImage(ImageSource? next, bool animate)
    {
        if (next is null)
        {
            // Clearing the animation releases its hold on Opacity before both frames are emptied.
            FrontImage.BeginAnimation(OpacityProperty, null);
            FrontImage.Source = null;
            BackImage.Source = null;
            return;
        }

        if (ReferenceEquals(FrontImage.Source, next)) return;

        // The outgoing image moves to the back layer so the new one can fade in over it.
        BackImage.Source = FrontImage.Source;
        FrontImage.Source = next;

        // With no animation or no previous frame, the image shows at full opacity and the back
        // layer is emptied.
        if (!animate || BackImage.Source is null)
        {
            FrontImage.BeginAnimation(OpacityProperty, null);
            FrontImage.Opacity = 1;
            BackImage.Source = null;
            return;
        }

        MotionPolicy.FadeIn(FrontImage, MotionPolicy.SlideFade, done: () =>
        {
            // Drop the previous frame once it is fully covered.
            if (ReferenceEquals(FrontImage.Source, next)) BackImage.Source = null;
        });
    }

    // ------------------------------------------------------------------ bill

    private void OnRowLoaded(object sender, RoutedEventArgs e)
    {
        // Only rows whose line is marked new slide in, and only while split and visible.
        if (sender is not FrameworkElement row) return;
        if (row.DataContext is not CustomerDisplayRow line || !line.IsNew) return;
        if (_vm is not { IsSplit: true } || !IsVisible) return;

        MotionPolicy.Enter(row, MotionPolicy.RowSlide, dx: 24, dy: 0);
    }

    // ------------------------------------------------------------------ video

    private void OnVideoEnded(object sender, RoutedEventArgs e) => _vm?.Next();
    /// <summary>
    /// A failed video is skipped the same way, so the display does not stall.
    /// </summary>
    private void OnVideoFailed(object sender, ExceptionRoutedEventArgs e) => _vm?.Next();
}
