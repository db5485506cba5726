using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>How recording the purchase of a bulk create run ended.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreatePurchaseVerdict
{
    Recorded = 1,
    /// <summary>
    /// AlreadyRecorded is a separate verdict from Recorded, so a repeat run does not record the
    /// purchase twice.
    /// </summary>
    AlreadyRecorded,
    NotRecorded,
    NotPermitted,
    TermsMissing,
    SupplierUnknown,
    PaidExceedsTotal,
    NoLocation,
    NoLines,
    /// <summary>
    /// The purchase key was already used by a different purchase, not by this run.
    /// </summary>
    KeyUsedByAnotherPurchase,
    NotMainComputer,
    Failed,
    AccountHoldsLess,
}

/// <summary>How a sheet row is classed before creating.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateRowClass
{
    /// <summary>
    /// Only Ready rows are created without further answers.
    /// </summary>
    Ready = 1,
    NeedsAttention,
    Duplicate,
}

/// <summary>What became of a sheet row.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateRowResult
{
    Made = 1,
    MadeWithSomethingMissing,
    LeftOut,
    Duplicate,
    Failed,
    /// <summary>
    /// NotReached means the run stopped before this row. It is not a failure of the row itself.
    /// </summary>
    NotReached,
}

/// <summary>Why a row's bought quantity was not put on the purchase.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateUnbilledReason
{
    /// <summary>
    /// This reason list matches the Bought problem keys that keep a bought quantity off the
    /// purchase.
    /// </summary>
    UnknownProduct = 1,
    NotStocked,
    SerialTracked,
    LotTracked,
    Medicine,
    FamilyHeading,
    QuantityPrecision,
    NoCost,
}

/// <summary>How a bulk create run ended.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateVerdict
{
    Done = 1,
    Stopped,
    Refused,
    NothingToCreate,
    AlreadyRunning,
    /// <summary>
    /// The run waits on approval because of opening stock.
    /// </summary>
    OpeningStockNeedsApproval,
    NotMainComputer,
    PurchaseRefused,
}
