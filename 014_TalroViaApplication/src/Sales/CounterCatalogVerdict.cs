namespace TalroVia.Application.Sales;

/// <summary>
/// How a counter-catalogue entry attempt ended. Carried out of the editor so the caller can
/// say something useful rather than a flat failure.
/// </summary>
public enum CounterCatalogVerdict
{
    /// <summary>No catalogue action was asked for, so there is no verdict to report.</summary>
    Unrequested = 0,

    /// <summary>A new product was created for the code, and the committed detail is returned.</summary>
    Created = 1,

    /// <summary>
    /// A product already carried the code. It is offered, not entered as a duplicate: attaching a
    /// code in use elsewhere would strand that product's sales, so the click-through is the only
    /// correct outcome and is not treated as a failure.
    /// </summary>
    Attached = 2,

    /// <summary>The operator may not create a product here.</summary>
    PermissionRefused = 3,

    /// <summary>At least one mandatory field was left blank.</summary>
    MandatoryFieldMissing = 4,

    /// <summary>The requested base unit is not one this branch offers.</summary>
    UnknownUnit = 5,

    /// <summary>The barcode is taken on a product this operator may not see.</summary>
    CodeTaken = 6,

    /// <summary>The product no longer exists to be attached to.</summary>
    UnknownProduct = 7,

    /// <summary>The catalogue could not be reached, so there is no verdict.</summary>
    Failed = 8,

    /// <summary>
    /// The branch has reached its permitted product total. The operator removes a mistake or
    /// contacts support.
    /// </summary>
    ProductLimitReached = 9,
}
