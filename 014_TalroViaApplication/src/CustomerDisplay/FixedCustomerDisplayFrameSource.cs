using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// A frame source that shows whatever frame it was last given.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class FixedCustomerDisplayFrameSource : ICustomerDisplayFrameSource
{
    /// <summary>
    /// Not readonly, because Show replaces the frame after construction.
    /// </summary>
    private CustomerDisplayFrame _frame;

    /// <summary>A source showing the given frame.</summary>
    /// <param name="frame">The frame to show from the start.</param>
    public FixedCustomerDisplayFrameSource(CustomerDisplayFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        _frame = frame;
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public bool IsMirroring => _frame.Kind != CustomerDisplayFrameKind.Idle;

    /// <inheritdoc />
    public CustomerDisplayFrame CurrentFrame => _frame;

    /// <summary>Shows a frame and signals the change.</summary>
    public void Show(CustomerDisplayFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        _frame = frame;
        // The event fires after the field is set, so handlers reading CurrentFrame see the new
        // frame.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void ToggleMirroring()
    {
    }
}
