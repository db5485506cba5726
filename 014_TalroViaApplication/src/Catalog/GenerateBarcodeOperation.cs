/*
 * Generates the next EAN-13 barcode for a product and assigns it in one step. The sequence number
 * comes from the request or is allocated from the sequence store for the prefix. An allocated code
 * that an exact-value lookup finds taken is skipped for the next allocation, up to
 * GenerateAttempts times. The result then passes the same canonical-form holder check as a manual
 * assignment. A code that passes that check is stored with multiplier 1 and no pack, and the
 * change is audited.
 */
namespace TalroVia.Application.Catalog;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Application.Sync;
using TalroVia.Domain.Catalog;

/// <summary>
/// Mints the next free GS1 EAN-13 for a branch prefix and assigns it in one step.
/// </summary>
public sealed class GenerateBarcodeOperation : ProductOperation<GenerateBarcodeRequest>
{
    /// <summary>
    /// Bounds the retries made when a freshly minted code is already taken by another assignment, so
    /// sequential allocation cannot loop unbounded.
    /// </summary>
    private const int GenerateAttempts = 50;

    private readonly IBarcodeStore barcodes;
    private readonly IBarcodeSequenceStore sequences;

    internal GenerateBarcodeOperation(
        IProductStore products, IBarcodeStore barcodes, IBarcodeSequenceStore sequences, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(products, audit, branchUid, registerUid, branchRole)
    {
        this.barcodes = barcodes;
        this.sequences = sequences;
    }

    protected override PermissionKey RequiredPermission => Permissions.BarcodeGenerate;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<CatalogEditOutcome> ExecuteAsync(
        UserActor actor, GenerateBarcodeRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        Product? product = Products.Find(request.ProductUid);
        if (product is null)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.UnknownProduct, request.ProductUid);
        }

        // This stays null when the request names its own sequence. The retry loop only runs when
        // it is set, so an explicit number is tried once.
        SequenceIssue? issued = null;

        long number;
        if (request.Sequence is long explicitSequence)
        {
            number = explicitSequence;
        }
        else
        {
            SequenceIssue issue = this.sequences.AllocateNext(request.Prefix);
            if (issue.Verdict is not SequenceIssueVerdict.Issued)
            {
                // Exhausted maps to BarcodeSequenceExhausted. Any other verdict that is not Issued
                // maps to BarcodeSequenceUnavailable.
                return new CatalogEditOutcome(issue.Verdict is SequenceIssueVerdict.Exhausted
                    ? CatalogEditVerdict.BarcodeSequenceExhausted
                    : CatalogEditVerdict.BarcodeSequenceUnavailable, request.ProductUid);
            }

            number = issue.Value;
            issued = issue;
        }

        string generated;
        try
        {
            // An ArgumentException from this call or from the Ean13 call in the loop becomes
            // BarcodeUnencodable.
            generated = BarcodeGenerator.Ean13(request.Prefix, number);

            // When an allocated code is already taken, retry with the next sequential number, bounded by
            // GenerateAttempts.
            for (int attempt = 0; issued is not null && attempt < GenerateAttempts && this.barcodes.Find(generated) is not null; attempt++)
            {
                SequenceIssue nextIssue = this.sequences.AllocateNext(request.Prefix);
                if (nextIssue.Verdict is not SequenceIssueVerdict.Issued)
                {
                    // If allocation fails mid-retry, the last generated code is kept. The holder
                    // check then reports it as BarcodeTaken if it is still held.
                    break;
                }

                generated = BarcodeGenerator.Ean13(request.Prefix, nextIssue.Value);
            }
        }
        catch (ArgumentException)
        {
            return new CatalogEditOutcome(CatalogEditVerdict.BarcodeUnencodable, request.ProductUid);
        }

        // Same guard as AssignBarcodeOperation, so one value never gets a second holder.
        BarcodeAssignment? existingAssignment = GtinFormMatch.FindHolder(this.barcodes, generated, request.ProductUid);
        if (existingAssignment is not null)
        {
            Product? holder = Products.Find(existingAssignment.ProductUid);
            // GeneratedBarcode is returned with the conflict, so the caller can see which minted
            // value clashed.
            return new CatalogEditOutcome(CatalogEditVerdict.BarcodeTaken, request.ProductUid, ConflictingProductUid: existingAssignment.ProductUid, ConflictingProductName: holder?.Name ?? string.Empty, GeneratedBarcode: generated);
        }

        // A generated code always uses Ean13 symbology and a multiplier of one, and never targets
        // a pack level.
        barcodes.Add(new BarcodeAssignment(generated, request.ProductUid, BarcodeSymbology.Ean13, 1, PackUid: null));
        Products.Update(product);
        await AuditAsync(actor, AuditAction.BarcodeChanged, AuditEntityType.Product, request.ProductUid,
            AuditValue.Absent, AuditValue.FromText(generated), cancellationToken).ConfigureAwait(false);

        return new CatalogEditOutcome(CatalogEditVerdict.Applied, request.ProductUid, GeneratedBarcode: generated);
    }
}
