namespace TalroVia.Domain.Catalog;

/// <summary>What happens when an expired item is sold.</summary>
public enum ExpiryAction
{
    /// <summary>
    /// Starts at 1, so zero means no action has been chosen.
    /// </summary>
    Block = 1,
    WarnAndAllow,
    Allow,
}
