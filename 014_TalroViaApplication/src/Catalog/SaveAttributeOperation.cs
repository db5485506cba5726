using System.Security.Cryptography;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Sync;

namespace TalroVia.Application.Catalog;

/// <summary>Adds or revises an attribute dimension. Product administration, so gated and audited like any
/// product edit.</summary>
[EditionFeature(Feature.CoreSelling)]
public sealed class SaveAttributeOperation(
    IVariantStore variants,
    IIdGenerator ids,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    BranchRoleSource? branchRole = null) : GuardedOperation<ProductAttribute, CatalogEditOutcome>(audit, branchUid, registerUid, branchRole)
{
    private readonly IVariantStore variants = variants ?? throw new ArgumentNullException(nameof(variants));
    private readonly IIdGenerator ids = ids ?? throw new ArgumentNullException(nameof(ids));

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<CatalogEditOutcome> ExecuteAsync(
        UserActor actor, ProductAttribute request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // Names and codes are trimmed before both the check and the save, so whitespace-only input
        // counts as missing.
        if (request.Name.Trim().Length == 0 || request.Code.Trim().Length == 0)
            return new CatalogEditOutcome(CatalogEditVerdict.MandatoryFieldMissing, request.Uid, Guid.Empty, "", default, default, "");

        var code = request.Code.Trim().ToUpperInvariant();
        // Code is unique across dimensions: the code is carried on the variant and on a thermal label,
        // and a printed label must mean exactly one dimension.
        var taken = variants.FindAttributeByCode(code);
        // When the match is the dimension being saved, that is its own code and not a clash.
        if (taken is not null && taken.Uid != request.Uid)
            return new CatalogEditOutcome(CatalogEditVerdict.SkuTaken, taken.Uid, Guid.Empty, "", default, default, "");

        var before = request.Uid == Guid.Empty ? null : variants.FindAttribute(request.Uid);
        // Retiring a dimension that values still hang off would strand those values from the picker while
        // product rows keep carrying them -- refuse, and name why.
        if (before is not null && request.State == ProductState.Archived && before.State != ProductState.Archived
            && variants.ValuesWithUsage().Any(each => each.Value.AttributeUid == before.Uid && each.Variants > 0))
            return new CatalogEditOutcome(CatalogEditVerdict.InUse, before.Uid, Guid.Empty, "", default, default, "");
        // The id is issued only after every check passes, so a refused save consumes no id.
        var uid = request.Uid == Guid.Empty ? ids.NewId() : request.Uid;
        var attribute = request with { Uid = uid, Name = request.Name.Trim(), Code = code };
        variants.SaveAttribute(attribute);
        await AuditAsync(actor, AuditAction.ProductEdited, AuditEntityType.Product, uid,
            before is null ? AuditValue.Absent : AuditValue.FromText(Describe(before)), AuditValue.FromText(before is null ? attribute.Name : Describe(attribute)), cancellationToken).ConfigureAwait(false);
        return new CatalogEditOutcome(CatalogEditVerdict.Applied, uid, Guid.Empty, "", default, default, "");
    }

    private static string Describe(ProductAttribute attribute)
        => string.Join('|', attribute.Name, attribute.Code, attribute.State.ToString());
}

/// <summary>Adds or revises an attribute value: a red M, etched cotton, a five-millilitre 3 ohm coil.</summary>
[EditionFeature(Feature.CoreSelling)]
public sealed class SaveAttributeValueOperation(
    IVariantStore variants,
    IIdGenerator ids,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    BranchRoleSource? branchRole = null) : GuardedOperation<ProductAttributeValue, CatalogEditOutcome>(audit, branchUid, registerUid, branchRole)
{
    private readonly IVariantStore variants = variants ?? throw new ArgumentNullException(nameof(variants));
    private readonly IIdGenerator ids = ids ?? throw new ArgumentNullException(nameof(ids));

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<CatalogEditOutcome> ExecuteAsync(
        UserActor actor, ProductAttributeValue request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        if (request.Name.Trim().Length == 0 || request.Code.Trim().Length == 0)
            return new CatalogEditOutcome(CatalogEditVerdict.MandatoryFieldMissing, request.Uid, Guid.Empty, "", default, default, "");

        // A value cannot exist without its dimension.
        if (variants.FindAttribute(request.AttributeUid) is null)
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, request.Uid, Guid.Empty, "", default, default, "");

        var code = request.Code.Trim().ToUpperInvariant();
        // Normalised before the taken-check so two spellings that normalise together cannot both pass it.
        var labelCode = ValueLabelCode.Normalise(request.LabelCode);
        if (!ValueLabelCode.IsAcceptable(labelCode))
            return new CatalogEditOutcome(CatalogEditVerdict.LabelCodeInvalid, request.Uid, Guid.Empty, "", default, default, "");

        // The true argument is passed so archived values are also among the candidates, and an
        // archived value's code and label stay reserved.
        var candidates = variants.Values(request.AttributeUid, true);
        var taken = candidates.FirstOrDefault(each =>
            string.Equals(each.Code, code, StringComparison.OrdinalIgnoreCase) && each.Uid != request.Uid);
        if (taken is not null)
            return new CatalogEditOutcome(CatalogEditVerdict.SkuTaken, taken.Uid, Guid.Empty, "", default, default, "");
        // Unlabelled values are exempt from the label clash check.
        if (labelCode.Length > 0)
        {
            var labelClash = candidates.FirstOrDefault(each =>
                string.Equals(each.LabelCode, labelCode, StringComparison.Ordinal) && each.Uid != request.Uid);
            if (labelClash is not null)
                return new CatalogEditOutcome(CatalogEditVerdict.LabelCodeTaken, labelClash.Uid, Guid.Empty, "", default, default, "");
        }

        // A value already on variants may be renamed or relabelled, but neither archived nor recoded.
        var before = request.Uid == Guid.Empty ? null : variants.FindValue(request.Uid);
        if (before is not null && variants.IsValueInUse(before.Uid))
        {
            // && binds tighter than ||, so this refuses either a fresh archive or any code change.
            // Renames and label edits of in-use values pass through.
            if (request.State == ProductState.Archived && before.State != ProductState.Archived
                || !string.Equals(before.Code, code, StringComparison.OrdinalIgnoreCase))
                return new CatalogEditOutcome(CatalogEditVerdict.InUse, before.Uid, Guid.Empty, "", default, default, "");
        }
        var uid = request.Uid == Guid.Empty ? ids.NewId() : request.Uid;
        var value = request with { Uid = uid, Name = request.Name.Trim(), Code = code, LabelCode = labelCode };
        variants.SaveValue(value);
        await AuditAsync(actor, AuditAction.ProductEdited, AuditEntityType.Product, uid,
            before is null ? AuditValue.Absent : AuditValue.FromText(Describe(before)), AuditValue.FromText(before is null && labelCode.Length == 0 ? value.Name : Describe(value)), cancellationToken).ConfigureAwait(false);
        return new CatalogEditOutcome(CatalogEditVerdict.Applied, uid, Guid.Empty, "", default, default, "");
    }

    private static string Describe(ProductAttributeValue value)
        => value.LabelCode.Length == 0
            ? string.Join('|', value.Name, value.Code, value.State.ToString())
            : string.Join('|', value.Name, value.Code, value.State.ToString(), "label=" + value.LabelCode);
}

/// <summary>Issues barcodes for variants that do not have one: from the pool's sequence where one is kept,
/// otherwise a random EAN-13.</summary>
[EditionFeature(Feature.CoreSelling)]
internal sealed class VariantBarcodeIssuer(IBarcodeStore barcodes, IBarcodeSequenceStore? sequences)
{
    private const int BarcodeAttempts = 30;

    /// <summary>
    /// Random codes fall back to this prefix when no numeric pool is given.
    /// </summary>
    private const string InStorePrefix = "29";

    private readonly IBarcodeStore barcodes = barcodes ?? throw new ArgumentNullException(nameof(barcodes));

    internal string? Next(string prefix, HashSet<string> inBatch)
    {
        var pool = prefix.Trim();
        // Only one to eleven ASCII digits count as a pool, leaving room for at least one generated
        // digit before the check digit. A longer or non-numeric prefix falls back to the in-store
        // prefix.
        var isPool = pool.Length is > 0 and < 12 && pool.All(char.IsAsciiDigit);

        // A numeric pool numbers from its sequence first.
        if (isPool && sequences is not null)
        {
            // Each pass allocates a fresh sequence number, so a code already in the index or the
            // batch is skipped rather than retried. A refused allocation or a pool/value pair the
            // generator rejects falls through to random codes instead of failing the save.
            for (var attempt = 0; attempt < BarcodeAttempts; attempt++)
            {
                var issue = sequences.AllocateNext(pool);
                if (issue.Verdict != SequenceIssueVerdict.Issued)
                    break;
                string code;
                try { code = BarcodeGenerator.Ean13(pool, issue.Value); }
                catch (ArgumentException) { break; }
                if (IsFree(code, inBatch))
                    return code;
            }
        }

        // Without a usable sequence, fresh random codes are minted off the pool or the in-store prefix.
        var randomPrefix = isPool ? pool : InStorePrefix;
        for (var attempt = 0; attempt < BarcodeAttempts; attempt++)
        {
            var code = RandomBarcode(randomPrefix);
            if (IsFree(code, inBatch))
                return code;
        }
        // After thirty clashes in a row, null is returned and the caller decides what to do with a
        // variant left without a barcode.
        return null;
    }

    // Free against the barcode index AND against the rest of this same batch, so two variants asking
    // for a barcode in one save never leave that save holding the same code twice.
    private bool IsFree(string candidate, HashSet<string> inBatch) => barcodes.Find(candidate) is null && inBatch.Add(candidate);

    /// <summary>
    /// A random EAN-13: the prefix digits, random digits up to twelve, then the check digit.
    /// </summary>
    private static string RandomBarcode(string prefix)
    {
        // Twelve body digits plus one check digit make thirteen. With the prefix "29", ten random
        // digits follow, giving 10^10 codes to draw from.
        var digits = new char[12];
        for (var i = 0; i < digits.Length; i++)
            digits[i] = i < prefix.Length ? prefix[i] : (char)('0' + RandomNumberGenerator.GetInt32(10));
        var body = new string(digits);
        return body + (char)('0' + BarcodeGenerator.Ean13CheckDigit(body));
    }
}
