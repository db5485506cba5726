using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Checks a Bulk Create table against the selling shop and the operator who may create products
/// there. The check reads the shop, refreshing it when the request asks for it, plans every row
/// with the same capabilities and edition rules an import uses, and, where a matcher for existing
/// products is given, runs the near-match pass against the products the shop already has.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed class CheckBulkCreateOperation : GuardedOperation<BulkCreateCheckRequest, BulkCreateCheck>
{
    /// <summary>
    /// Read fresh on every check, through Refresh or Current, so a table is never checked against a
    /// shop read at construction.
    /// </summary>
    private readonly BulkCreateShop shop;
    /// <summary>
    /// A function rather than a value, so each check plans against the edition as it stands at that
    /// moment.
    /// </summary>
    private readonly Func<ImportEditionView> edition;
    private readonly Currency currency;
    private readonly Func<decimal, Guid?>? findTaxGroup;
    private readonly BulkCreateExistingMatcher? existing;
    private readonly Func<bool> medicineByDefault;

    public CheckBulkCreateOperation(
        BulkCreateShop shop,
        Func<ImportEditionView> edition,
        Currency currency,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        Func<decimal, Guid?>? findTaxGroup = null,
        BranchRoleSource? branchRole = null,
        BulkCreateExistingMatcher? existing = null,
        Func<bool>? medicineByDefault = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(shop);
        ArgumentNullException.ThrowIfNull(edition);
        this.shop = shop;
        this.edition = edition;
        this.currency = currency;
        this.findTaxGroup = findTaxGroup;
        this.existing = existing;
        // With no source given, rows are planned as not medicine by default.
        this.medicineByDefault = medicineByDefault ?? (() => false);
    }

    // The import's permission, deliberately: whoever may import the same rows may enter them here.
    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    /// <summary>
    /// The check runs only where the coordinator may originate it, matching where the products
    /// themselves would be created.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    // Creating products is a write, refused at a locked shop like every other write.
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// Refusals are audited against products, since creating products is what was refused.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<BulkCreateCheck> ExecuteAsync(
        UserActor actor,
        BulkCreateCheckRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The refresh is done before the blank-table shortcut, so a refresh the request asks for
        // still happens when the table is empty.
        var snapshot = request.RefreshShop ? this.shop.Refresh() : this.shop.Current();
        cancellationToken.ThrowIfCancellationRequested();

        // A table with no row that carries anything at all is simply checked empty, never an
        // error on every column.
        if (request.Entries.All(static entry => entry.IsBlank))
            return Task.FromResult(BulkCreateCheck.Empty);

        // The same capabilities an import would use: tax columns count only for an operator who
        // may set tax, and opening stock only for one who may create purchase bills.
        var planning = BulkCreatePlanning.Make(
            request.Entries,
            request.ColumnIds,
            snapshot,
            ImportProductsOperation.CapabilitiesOf(actor),
            this.edition(),
            this.currency,
            this.findTaxGroup,
            canMakeTaxGroup: actor.Permissions.Has(Permissions.SettingsTax),
            mayRecordPurchase: actor.Permissions.Has(Permissions.PurchaseBillCreate),
            newProductsAreMedicines: this.medicineByDefault());
        // Planning may take a while on a large table, so cancellation is checked again before the
        // near-match pass.
        cancellationToken.ThrowIfCancellationRequested();

        var check = planning.ToCheck();
        // With no matcher the check stands as planned and no row is compared with existing
        // products.
        if (this.existing is null)
            return Task.FromResult(check);

        // Whether the operator may view inventory is passed on, so the near-match pass can limit
        // what it reveals about existing stock.
        return Task.FromResult(BulkCreateNearPass.Apply(
            check,
            planning.Entries,
            this.existing,
            actor.Permissions.Has(Permissions.InventoryView),
            cancellationToken));
    }
}
