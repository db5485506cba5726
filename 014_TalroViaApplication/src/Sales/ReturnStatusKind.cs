namespace TalroVia.Application.Sales;

/// <summary>Where a recorded return stands now.</summary>
public enum ReturnStatusKind
{
    /// <summary>
    /// A return that was recorded and has been neither replaced nor undone.
    /// </summary>
    Standing = 1,
    Replaced = 2,
    Voided = 3,
}
