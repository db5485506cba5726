using TalroVia.Application.Onboarding;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
///     Restores one shipped numbering-series row to the
///     <see cref="ShippedNumberingCatalogue">shipped reference configuration</see>.
///
///     The composed reference configuration is checked against the same coherence rule
///     the ordinary save applies before anything is written. A row already at the
///     reference configuration is left untouched and reported as
///     <see cref="RestoreShippedVerdict.NoChange"/>; otherwise the row is rewritten and
///     the change is audited.
/// </summary>
[EditionFeature(Feature.Settings)]
public sealed class RestoreShippedNumberingOperation
    : GuardedOperation<RestoreShippedNumbering, RestoreShippedOutcome>
{
    /// <summary>
    ///     The audit reason the restore is recorded under, distinct from the ordinary save
    ///     so the trail distinguishes the two ways the same definition is applied.
    /// </summary>
    public const string AuditReason = "numbering.restore-shipped";

    private readonly INumberingSeriesStore series;

    /// <summary>
    ///     Initialises a new instance of the <see cref="RestoreShippedNumberingOperation"/> class.
    /// </summary>
    public RestoreShippedNumberingOperation(
        INumberingSeriesStore series,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Only the store is checked here. The audit writer and scope ids are passed on to the base
        // class unchecked by this constructor.
        ArgumentNullException.ThrowIfNull(series);
        this.series = series;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsNumbering;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.NumberingSeries;

    /// <inheritdoc />
    protected override async Task<RestoreShippedOutcome> ExecuteAsync(
        UserActor actor,
        RestoreShippedNumbering request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A missing row is reported, not thrown. The verdict carries the submitted uid because no
        // row exists to take one from.
        NumberingSeriesDefinition? found = series.Find(request.SeriesUid);
        if (found is null)
        {
            return new RestoreShippedOutcome(RestoreShippedVerdict.UnknownSeries, request.SeriesUid);
        }

        // Only a definition the shipped catalogue authors is ever rewritten.
        ShippedNumbering? shipped = ShippedNumberingCatalogue.For(found.DocumentType, found.IsRegisterScoped);
        // A series whose document type has no catalogue entry is refused and never rewritten.
        if (shipped is null)
        {
            return new RestoreShippedOutcome(RestoreShippedVerdict.NoShippedNumbering, found.Uid);
        }

        // Reference configuration - counter, assignment, committed high-water mark and uid
        // preserved: only the rendering parameters are taken from the catalogue, and the
        // financial-year restart is cleared.
        NumberingSeriesDefinition intended = found with
        {
            Prefix = shipped.Prefix,
            Suffix = shipped.Suffix,
            PaddedWidth = shipped.PaddedWidth,
            StartingNumber = shipped.StartingNumber,
            Increment = shipped.Increment,
            ResetPeriod = shipped.ResetPeriod,
            FinancialYearStartMonth = null,
            FinancialYearStartDay = null
        };

        // Validation runs on the composed definition before the equality check, so an incoherent
        // catalogue entry is reported as Invalid even for a row that already holds those same
        // values.
        if (!intended.TryBuild(out _, out NumberingSeriesFault fault))
        {
            // A fault here means the catalogue itself is incoherent; it is surfaced rather
            // than written.
            return new RestoreShippedOutcome(RestoreShippedVerdict.Invalid, found.Uid, fault);
        }

        // Record equality compares every property, so the row counts as unchanged only when the
        // counter, assignment, high-water mark and uid also match; those were copied from the
        // found row, so in practice only the rendering parameters and the financial-year fields
        // decide it. A row that still has a financial-year restart set therefore counts as changed
        // even when its prefix and width already match.
        if (found == intended)
        {
            return new RestoreShippedOutcome(RestoreShippedVerdict.NoChange, found.Uid);
        }

        // The row is written before the audit. If the audit call throws or is cancelled, the
        // update has already been made.
        series.Update(intended);

        // Before and after are rendered by the ordinary save's renderer, so both kinds of change
        // read alike in the trail and differ only by action and reason.
        await AuditAsync(
            actor,
            AuditAction.SettingChanged,
            AuditEntityType.NumberingSeries,
            found.Uid,
            before: AuditValue.FromText(SaveNumberingSeriesOperation.Render(found)),
            after: AuditValue.FromText(SaveNumberingSeriesOperation.Render(intended)),
            cancellationToken,
            reason: AuditReason).ConfigureAwait(false);

        return new RestoreShippedOutcome(RestoreShippedVerdict.Applied, found.Uid);
    }
}

/// <summary>The request to restore one numbering series to its shipped reference configuration.</summary>
/// <param name="SeriesUid">The series to restore.</param>
[EditionFeature(Feature.Settings)]
public sealed record RestoreShippedNumbering(Guid SeriesUid);

/// <summary>
///     The parameters a shipped numbering-series row is reset to - reference
///     configuration only; the counter, assignment, committed high-water mark and
///     uid are never part of it.
/// </summary>
/// <param name="Prefix">The prefix literal.</param>
/// <param name="Suffix">The suffix literal.</param>
/// <param name="PaddedWidth">The number's padded width.</param>
/// <param name="StartingNumber">The starting number.</param>
/// <param name="Increment">The increment.</param>
/// <param name="ResetPeriod">The reset period.</param>
[EditionFeature(Feature.Settings)]
public sealed record ShippedNumbering(
    string Prefix,
    string Suffix,
    int PaddedWidth,
    long StartingNumber,
    long Increment,
    NumberingResetPeriod ResetPeriod);

/// <summary>
///     The shipped reference configuration of every numbering-series row the
///     product authors.
/// </summary>
[EditionFeature(Feature.Settings)]
public static class ShippedNumberingCatalogue
{
    /// <summary>The register token appended to the prefix of a register-scoped series.</summary>
    public const string RegisterPrefixSuffix = "{RG}-";

    /// <summary>
    ///     The shipped reference for one document type, or <c>null</c> when the
    ///     type ships no definition.
    /// </summary>
    public static ShippedNumbering? Of(NumberedDocumentType documentType)
    {
        // Sale takes its rendering from the onboarding default rather than a literal here, so a
        // change to that default also changes what a restore writes. The increment is pinned to 1
        // whatever the default holds.
        if (documentType == NumberedDocumentType.Sale)
        {
            OnboardingNumbering sale = OnboardingNumbering.Default;
            return new ShippedNumbering(
                sale.Prefix,
                sale.Suffix,
                sale.PaddedWidth,
                sale.StartingNumber,
                Increment: 1,
                sale.ResetPeriod);
        }

        // Any document type not listed falls to null, and the restore then reports
        // NoShippedNumbering. A new numbered type ships nothing until it is added here.
        string? prefix = documentType switch
        {
            NumberedDocumentType.Return => "RTN-",
            NumberedDocumentType.PurchaseOrder => "PO-",
            NumberedDocumentType.GoodsReceipt => "GRN-",
            NumberedDocumentType.PurchaseInvoice => "PB-",
            NumberedDocumentType.SupplierReturn => "PRN-",
            NumberedDocumentType.SupplierSettlement => "PSL-",
            NumberedDocumentType.Adjustment => "ADJ-",
            NumberedDocumentType.Expense => "EXP-",
            NumberedDocumentType.CashCount => "CNT-",
            NumberedDocumentType.Transfer => "TRF-",
            NumberedDocumentType.Move => "MV-",
            NumberedDocumentType.Surplus => "SPY-",
            NumberedDocumentType.PurchasePayment => "PSP-",
            NumberedDocumentType.RentalAdvance => "ADV-",
            NumberedDocumentType.RentalLoss => "LOA-",
            NumberedDocumentType.RentalReturn => "CRF-",
            _ => null
        };

        if (prefix is null)
        {
            return null;
        }

        // Document types owned by the store-sales feature ship a seven-digit width;
        // all others six.
        bool registerScoped =
            DocumentTypeFeature.Of(documentType) == Feature.StoreSales;
        return new ShippedNumbering(
            prefix,
            string.Empty,
            registerScoped ? 7 : 6,
            StartingNumber: 1,
            Increment: 1,
            NumberingResetPeriod.Never);
    }

    /// <summary>
    ///     The same reference, adjusted for the series' scope: a register-scoped
    ///     series gets the register token appended to its prefix.
    /// </summary>
    /// <param name="documentType">The document type being restored.</param>
    /// <param name="isRegisterScoped">Whether the series being restored is a register's own.</param>
    public static ShippedNumbering? For(NumberedDocumentType documentType, bool isRegisterScoped)
    {
        ShippedNumbering? reference = Of(documentType);
        // The register token goes after the catalogue prefix, so a register-scoped return series
        // gets "RTN-" + "{RG}-" = "RTN-{RG}-". An unscoped series, or a type with no shipped
        // entry, passes through unchanged, with null staying null.
        return reference is not null && isRegisterScoped
            ? reference with { Prefix = reference.Prefix + RegisterPrefixSuffix }
            : reference;
    }
}

/// <summary>
///     How a <see cref="RestoreShippedNumberingOperation"/> ended.
/// </summary>
/// <param name="Verdict">How the operation ended.</param>
/// <param name="SeriesUid">The series addressed.</param>
/// <param name="Fault">The coherence fault when <paramref name="Verdict"/> is <see cref="RestoreShippedVerdict.Invalid"/>; otherwise <see cref="NumberingSeriesFault.None"/>.</param>
[EditionFeature(Feature.Settings)]
public sealed record RestoreShippedOutcome(
    RestoreShippedVerdict Verdict,
    Guid SeriesUid,
    NumberingSeriesFault Fault = NumberingSeriesFault.None);

/// <summary>How a restore operation ended.</summary>
[EditionFeature(Feature.Settings)]
public enum RestoreShippedVerdict
{
    /// <summary>
    ///     The series was found, its document type ships a definition, the composed
    ///     definition is coherent, and it was written over what the row held; the audit
    ///     records before and after.
    /// </summary>
    Applied,

    /// <summary>
    ///     The series was found, the catalogued definition is coherent, and every field of it
    ///     was already at the shipped reference - nothing was written.
    /// </summary>
    NoChange,

    /// <summary>No series carries the submitted identity.</summary>
    UnknownSeries,

    /// <summary>The series' document type has no shipped definition.</summary>
    NoShippedNumbering,

    /// <summary>
    ///     The series is known and has a catalogued definition, but the composed definition
    ///     fails the same coherence rule the ordinary save applies.
    /// </summary>
    Invalid
}
