using TalroVia.Application.Security;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// Creates one default, enabled numbering series for each document type that has <b>none</b> — idempotently.
///
/// A default series is written through the same <see cref="SaveNumberingSeriesOperation"/> the Numbering
/// screen uses, under a system actor granted the numbering-settings permission without limit. Only types
/// whose feature is in the shipped build (<see cref="DocumentTypeFeature.IsInBuild"/>) are seeded, and a
/// type that already has a series for the branch is left exactly as it is.
/// </summary>
public sealed class DocumentSeriesSeeder
{
    /// <summary>Prefix of the stock-adjustment series the shipped app gets on its own.</summary>
    public const string ShippedPrefix = "ADJ-";

    /// <summary>Prefix of the sales-return series the shipped app gets on its own.</summary>
    public const string ShippedReturnPrefix = "RTN-";

    /// <summary>Prefix of the purchase-bill series the shipped program gets on its own.</summary>
    public const string ShippedPurchaseBillPrefix = "PB-";

    /// <summary>Prefix of the purchase-order series the shipped program gets on its own.</summary>
    public const string ShippedPurchaseOrderPrefix = "PO-";

    /// <summary>Prefix of the goods-receipt series the shipped program gets on its own.</summary>
    public const string ShippedGoodsReceiptPrefix = "GRN-";

    /// <summary>Prefix of the expense series the shipped program gets on its own.</summary>
    public const string ShippedExpensePrefix = "EXP-";

    /// <summary>Prefix of the stock-count series the shipped program gets on its own.</summary>
    public const string ShippedStockCountPrefix = "CNT-";

    /// <summary>Prefix of the inventory-transfer series the shipped program gets on its own.</summary>
    public const string ShippedTransferPrefix = "TRF-";

    /// <summary>Prefix of the account-transfer series.</summary>
    public const string ShippedAccountTransferPrefix = "MV-";

    /// <summary>Prefix of the payslip series.</summary>
    public const string ShippedPayslipPrefix = "PSL-";

    /// <summary>Prefix of the staff-payment series.</summary>
    public const string ShippedStaffPaymentPrefix = "PSP-";

    /// <summary>Prefix of the staff-advance series.</summary>
    public const string ShippedStaffAdvancePrefix = "ADV-";

    /// <summary>Prefix of the staff-loan series.</summary>
    public const string ShippedStaffLoanPrefix = "LOA-";

    /// <summary>Prefix of the customer-refund series.</summary>
    public const string ShippedCustomerRefundPrefix = "CRF-";

    /// <summary>Prefix of the supplier-payment series.</summary>
    public const string ShippedSupplierPaymentPrefix = "SPY-";

    /// <summary>Prefix of the purchase-return series.</summary>
    public const string ShippedPurchaseReturnPrefix = "PRN-";

    /// <summary>Number width of every shipped series except the payslip and staff-money ones.</summary>
    public const int ShippedWidth = 6;

    /// <summary>Number width of the payslip and staff-money series.</summary>
    public const int ShippedStaffPayWidth = 7;

    private readonly INumberingSeriesStore series;
    private readonly SaveNumberingSeriesOperation save;
    private readonly Guid branchUid;

    /// <param name="branchUid">
    /// WHOSE local counters this seeds — required, and therefore not defaulted; the store is branch-bound.
    /// </param>
    public DocumentSeriesSeeder(INumberingSeriesStore series, SaveNumberingSeriesOperation save, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(save);

        this.series = series;
        this.save = save;
        this.branchUid = branchUid;
    }

    /// <summary>
    /// Seeds every missing default series and reports whether anything was written. Returns <c>false</c>
    /// for an empty branch and when every series already exists.
    /// </summary>
    public async Task<bool> SeedAsync(Guid systemActorUid, CancellationToken cancellationToken = default)
    {
        // An empty branch has nothing to seed.
        if (branchUid == Guid.Empty)
        {
            return false;
        }

        // The flags are OR-ed rather than short-circuited, so every type is tried even after one
        // has been written; the result is true if at least one series was created.
        var seeded = false;

        // Each type goes through its own check and save, so a series that already exists or a type
        // outside the build only adds false, and a later type is still seeded.
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.StockAdjustment, ShippedPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.Return, ShippedReturnPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.PurchaseBill, ShippedPurchaseBillPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.Expense, ShippedExpensePrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.StockCount, ShippedStockCountPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.InventoryTransfer, ShippedTransferPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.SupplierPayment, ShippedSupplierPaymentPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.PurchaseReturn, ShippedPurchaseReturnPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.PurchaseOrder, ShippedPurchaseOrderPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.GoodsReceipt, ShippedGoodsReceiptPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.AccountTransfer, ShippedAccountTransferPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);
        // The payslip and staff-money types use the 7-digit width. If the staff feature is not in
        // the build, IsInBuild skips them.
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.Payslip, ShippedPayslipPrefix, cancellationToken, ShippedStaffPayWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.StaffPayment, ShippedStaffPaymentPrefix, cancellationToken, ShippedStaffPayWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.StaffAdvance, ShippedStaffAdvancePrefix, cancellationToken, ShippedStaffPayWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.StaffLoan, ShippedStaffLoanPrefix, cancellationToken, ShippedStaffPayWidth)
            .ConfigureAwait(false);
        seeded |= await SeedOneAsync(systemActorUid, NumberedDocumentType.CustomerRefund, ShippedCustomerRefundPrefix, cancellationToken, ShippedWidth)
            .ConfigureAwait(false);

        return seeded;
    }

    /// <summary>Creates one document type's default series if it is missing; <c>false</c> when it already existed.</summary>
    private async Task<bool> SeedOneAsync(
        Guid systemActorUid,
        NumberedDocumentType type,
        string prefix,
        CancellationToken cancellationToken,
        int width = ShippedWidth)
    {
        // Never seed a type whose feature the shipped build lacks.
        if (!DocumentTypeFeature.IsInBuild(type))
        {
            return false;
        }

        // An existing series for this type and branch, whatever its settings, blocks seeding. That
        // makes a second run a no-op and leaves a user's edited prefix or width as it is.
        if (series.FindByBinding(type, branchUid, registerUid: null) is not null)
        {
            return false;
        }

        // An empty Uid asks the save operation for a new series. The default starts at 1, steps by
        // 1, resets monthly, has no suffix and is active, so with a width of 6 the
        // first stock adjustment would be numbered from ADJ- and 1 padded to six digits.
        var defaults = new SaveNumberingSeries(
            SeriesUid: Guid.Empty,
            DocumentType: type,
            BranchUid: branchUid,
            RegisterUid: null,
            Prefix: prefix,
            Suffix: string.Empty,
            PaddedWidth: width,
            StartingNumber: 1,
            Increment: 1,
            ResetPeriod: NumberingResetPeriod.Monthly,
            IsActive: true);

        // The actor holds only the numbering-settings permission, with no limit, so the save's
        // permission check passes without a real user, while a refusal for any other reason still
        // comes back as a verdict.
        var outcome = await save.InvokeAsync(
                new UserActor(
                    systemActorUid,
                    EffectivePermissionSet.Of([new KeyValuePair<PermissionKey, PermissionLimit>(
                        Permissions.SettingsNumbering, PermissionLimit.Unbounded)])),
                defaults,
                cancellationToken)
            .ConfigureAwait(false);

        // This counts only a save that both got past the guard and was applied by the numbering
        // rules. A guarded refusal or a rejected change, for example a prefix conflict, reports
        // false and the seeder carries on with the next type.
        return outcome.Verdict == GuardVerdict.Executed
            && outcome.Result is not null
            && outcome.Result.Verdict == NumberingChangeVerdict.Applied;
    }
}
