using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// One delivery channel for the customer display. Each channel is one more
/// implementation of this interface.
///
/// The send happens at the edge, on a frame already decided — a sink never
/// re-derives a total.
/// </summary>
[EditionFeature(Feature.CustomerDisplaySecondScreen)]
public interface ICustomerDisplaySink
{
    /// <summary>
    /// Sends one frame; <c>false</c> when the channel could not be reached.
    /// </summary>
    Task<bool> SendAsync(
        CustomerDisplayFrame frame,
        TalroVia.Core.Formatting.IValueFormatter formatter,
        CancellationToken cancellationToken);
}
