namespace TalroVia.Domain.Sales;

/// <summary>Where a returned item goes once it is taken back.</summary>
public enum ReturnDisposition
{
    /// <summary>Back on the shelf, available for sale.</summary>
    Sellable = 0,

    /// <summary>Held aside until it is inspected.</summary>
    Quarantine = 1,

    /// <summary>Written off as a loss.</summary>
    WriteOff = 2,
}
