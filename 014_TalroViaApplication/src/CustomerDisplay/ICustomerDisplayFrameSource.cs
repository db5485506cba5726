/*
 * Customer display frame source: subscribers handle Changed, then read CurrentFrame and
 * IsMirroring; ToggleMirroring switches mirroring.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

[EditionFeature(Feature.CustomerDisplaySecondScreen)]
public interface ICustomerDisplayFrameSource
{
    event EventHandler Changed;

    bool IsMirroring { get; }

    CustomerDisplayFrame CurrentFrame { get; }

    void ToggleMirroring();
}
