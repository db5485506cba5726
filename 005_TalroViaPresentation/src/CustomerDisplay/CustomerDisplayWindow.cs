using Avalonia;
using Avalonia.Controls;

namespace TalroVia.Presentation.CustomerDisplay
{
    /// <summary>
    /// The customer-facing display window. <see cref="ShowOnScreen"/> shows it and places it on
    /// one particular monitor.
    /// </summary>
    [TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerDisplay)]
    public sealed class CustomerDisplayWindow : Window
    {
        /// <summary>
        /// A fraction of a pixel we leave unclaimed. Rounding the window's logical size to whole
        /// device pixels could otherwise make it one pixel larger than the monitor and hang it off
        /// the edge. Shrinking by just under a pixel keeps the size inside the bounds.
        /// </summary>
        private const double SlackPixels = 0.25;

        /// <summary>
        /// Kept so later re-placement can reuse the last bounds and scale.
        /// </summary>
        private PixelRect _bounds;
        private double _scale;

        /// <summary>
        /// Show the window (on first use) and lay it out on <paramref name="bounds"/> device pixels at
        /// that monitor's <paramref name="scaling"/>. Called again on a topology change; the caller
        /// owns the monitor and its scale.
        /// </summary>
        public void ShowOnScreen(PixelRect bounds, double scaling)
        {
            _bounds = bounds;
            // A zero or negative scale falls back to 1.0, so the division in Place can never be by
            // zero or give a negative size.
            _scale = scaling <= 0 ? 1.0 : scaling;

            if (!IsVisible)
            {
                // First show: invisible and without activation, so it doesn't steal keyboard
                // focus from the POS; it becomes visible once it has been placed.
                Opacity = 0;
                ShowActivated = false;
                ScalingChanged -= OnScalingChanged;
                ScalingChanged += OnScalingChanged;
                // Show must come before Place, because Place does nothing while the window is not
                // visible.
                Show();
                Place();
                // Background priority lets pending layout and placement run first, so the window
                // never shows at its default spot.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => Opacity = 1,
                    Avalonia.Threading.DispatcherPriority.Background);
                return;
            }

            // Already shown: re-place and re-size without re-showing or re-focusing.
            Place();
        }

        /// <summary>
        /// Move and resize the window to <see cref="_bounds"/>, position first. Skipped before the
        /// window is visible or without valid bounds.
        /// </summary>
        private void Place()
        {
            if (_bounds.Width <= 0 || _bounds.Height <= 0 || !IsVisible)
                return;

            // Position pixel-exact onto the target monitor.
            Position = new PixelPoint(_bounds.X, _bounds.Y);

            // Width and Height take DIPs: convert the pixel bounds, less the slack, at the window's
            // current render scaling, falling back to the monitor's scale.
            double scale = RenderScaling > 0 ? RenderScaling : _scale;
            // Example: 1920 px at scale 1.5 gives (1920 - 0.25) / 1.5 = 1279.83 DIPs, or 1919.75
            // px, which cannot round above 1920. The floor of 1.0 keeps the size positive even for
            // a bounds edge of one pixel or less.
            double width = System.Math.Max(_bounds.Width - SlackPixels, 1.0) / scale;
            double height = System.Math.Max(_bounds.Height - SlackPixels, 1.0) / scale;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The DIP size depends on RenderScaling, so a scale change needs the stored bounds
        /// converted again.
        /// </summary>
        private void OnScalingChanged(object sender, System.EventArgs e)
        {
            Place();
        }
    }
}
