using System;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Raised when search terms change, so subscribers can re-highlight their current results.
/// Carries no data. Plain synchronous event.
/// </summary>
public sealed class SearchTermsChanged
{
    public event EventHandler? Raised;

    /// <summary>
    /// Handlers run on the caller's thread before Raise returns; with no subscriber nothing
    /// happens.
    /// </summary>
    public void Raise() => Raised?.Invoke(this, EventArgs.Empty);
}
