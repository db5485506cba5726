namespace TalroVia.Application.Procurement;

/// <summary>The screen-facing answer of a supplier save.</summary>
public enum SupplierVerdict
{
    /// <summary>
    /// Nothing to say beyond the verdict itself; each value is one sentence on the screen.
    /// </summary>
    Applied = 1,
    NameOrPhoneRequired,
    CodeTaken,
    UnknownSupplier
}
