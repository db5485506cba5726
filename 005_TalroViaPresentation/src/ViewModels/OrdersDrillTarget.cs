namespace TalroVia.Presentation.ViewModels;

/// <summary>Where the "What's selling" rows lead, per period tab.</summary>
/// <remarks>
/// Today and This week have sales to look for; This month moves units out of drawers that may
/// already be closed, so those rows lead into the month's movements, whose reference column points
/// back at the customer return that did it. One drill for all three tabs would open an empty
/// report on This month exactly and only where the signal is strongest.
/// </remarks>
public enum OrdersDrillTarget
{
    /// <summary>
    /// SalesHistory serves Today and This week. Returns serves This month.
    /// </summary>
    SalesHistory,
    Returns
}
