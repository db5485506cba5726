using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// Presentation shell around the customer display view. Pins the window to the chosen screen's
/// bounds in screen coordinates. The view is non-interactive (<c>IsHitTestVisible=false</c>) so
/// the window never takes focus and the cashier stays on POS.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CustomerDisplayWindow : Window
{
    // Inset slightly below the display bounds so the window never exactly matches the screen size.
    private const double SlackPixels = 0.25;

    private PixelRect _bounds;
    private double _scale = 1.0;

    public CustomerDisplayWindow(CustomerDisplayViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();

        var view = new CustomerDisplayView(viewModel)
        {
            IsHitTestVisible = false,
            Focusable = false,
        };
        Content = view;

        // Re-pin whenever the render scaling changes.
        ScalingChanged += (_, _) => Place();
    }

    /// <summary>
    /// Pin to <paramref name="bounds"/> (screen pixels) at <paramref name="scaling"/>. Safe to call
    /// repeatedly — re-pins when the chosen display changes. The first call shows the window
    /// transparent and fades it in once the pin is done.
    /// </summary>
    public void ShowOnScreen(PixelRect bounds, double scaling)
    {
        _bounds = bounds;
        // Non-positive scaling falls back to 1, so Place never divides by zero.
        _scale = scaling > 0 ? scaling : 1.0;

        if (!IsVisible)
        {
            // Stays transparent until placed, so it is never seen at its default position or size.
            Opacity = 0;
            ShowActivated = false;
            Show();
            // Runs after Show because Place returns early while the window is hidden.
            Place();

            Dispatcher.UIThread.Post(
                () => Opacity = 1,
                DispatcherPriority.Background);
        }
        else
        {
            Place();
        }
    }

    private void Place()
    {
        // Also covers ScalingChanged firing before any ShowOnScreen, while bounds are empty.
        if (_bounds.Width <= 0 || _bounds.Height <= 0 || !IsVisible)
        {
            return;
        }

        Position = new PixelPoint(_bounds.X, _bounds.Y);

        // Prefer the window's current render scaling; fall back to the requested scaling.
        double scale = RenderScaling > 0 ? RenderScaling : _scale;
        // Converts pixels to device-independent units: 1920 px at scale 1.5 gives (1920 - 0.25) /
        // 1.5 ≈ 1279.83. Math.Max keeps it at least one pixel.
        double w = Math.Max(_bounds.Width - SlackPixels, 1) / scale;
        double h = Math.Max(_bounds.Height - SlackPixels, 1) / scale;

        Width = w;
        Height = h;
    }
}
