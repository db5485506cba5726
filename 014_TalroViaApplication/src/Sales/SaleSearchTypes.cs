namespace TalroVia.Application.Sales;

/// <summary>How a stored sale stands with its money.</summary>
public enum SaleSettlement
{
    /// <summary>
    /// Numbered from 1, so the default of 0 is none of these states.
    /// </summary>
    Paid = 1,
    OnCredit = 2,
    PartlyRefunded = 3,
    Refunded = 4,
    Voided = 5,
}

/// <summary>The column the sale history sorts by.</summary>
public enum SaleSortColumn
{
    /// <summary>
    /// Numbered from 0, so the default value sorts by date.
    /// </summary>
    Date = 0,
    Total = 1,
    Items = 2,
}

/// <summary>Which text fields a sale search reads.</summary>
[Flags]
public enum SaleTextFields
{
    /// <summary>
    /// Flags combine, so Number | Sku reads both fields; None reads no field.
    /// </summary>
    None = 0,
    Number = 1,
    Customer = 2,
    Product = 4,
    Sku = 8,
}
