using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Core.Auditing;
using Serial = TalroVia.Domain.Inventory.Serial;
using SerialState = TalroVia.Domain.Inventory.SerialState;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Looks up a registered unit the clerk scanned — powers the scan
/// feedback the counter gives without a checkout: which product a registered unit is, on the spot,
/// under a green or amber or red wash.
/// </summary>
/// <remarks>
/// <para>
/// A read only. The lookup finds only a registered unit by its code. The counter classifies the
/// looked-up unit from the facts on it — its state and its branch, never the scanned text.
/// </para>
/// <para>
/// The permission is <c>Sales.Create</c>, the one a clerk already holds. A registered unit is a
/// handful of fields — what a sale of it will already disclose once the line is in. What this grants
/// is the verdict for a code the clerk already read off the goods.
/// </para>
/// <para>
/// Touches nothing: no lock and no audit row for a <see cref="SerialScanVerdict.Found"/>
/// scan, so a scanner beeping on a trolley of devices writes nothing and blocks nothing.
/// </para>
/// </remarks>
[EditionFeature(Feature.Inventory)]
public sealed class FindSerialForSaleOperation : GuardedOperation<SerialScanQuery, SerialScanResult>
{
    private readonly ISerialStore serials;
    private readonly ISerialSaleLookup? sales;

    public FindSerialForSaleOperation(
        ISerialStore serials,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        ISerialSaleLookup? sales = null)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(serials);
        this.serials = serials;
        // The lookup is optional here, so without it a Sold scan still answers Sold, just with no
        // facts.
        this.sales = sales;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesCreate;

    // It reads, and changes nothing.
    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    protected override Task<SerialScanResult> ExecuteAsync(
        UserActor actor, SerialScanQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The code is tidied of outer space and, where it is a grouped number, folded to its digits
        // before the one look-up.
        var stored = Normalise((request.Code ?? string.Empty).Trim());
        // A code that trims to nothing never reaches the store and answers NotRegistered, the same
        // as an unknown code.
        var unit = stored.Length == 0 ? null : serials.FindByCode(stored);
        if (unit is null)
        {
            return Task.FromResult(new SerialScanResult(null, SerialScanVerdict.NotRegistered, null));
        }

        // Classified from the row in hand; the scanned text is what looked the row up, and nothing else.
        SerialSaleFacts? facts = null;
        // Any state not named here falls to LeftTheShop, and LastLook reads the same as ToCheck.
        // An in-stock unit is Sellable only when its location equals the request's LocationUid;
        // the constructor's branchUid plays no part in this verdict.
        var verdict = unit.State switch
        {
            SerialState.InStock => unit.LocationUid == request.LocationUid
                ? SerialScanVerdict.Found
                : SerialScanVerdict.NotInStockHere,
            SerialState.Sold => SerialScanVerdict.Sold,
            SerialState.ToCheck => SerialScanVerdict.ToCheck,
            SerialState.WithSupplier => SerialScanVerdict.WithSupplier,
            _ => SerialScanVerdict.LeftTheShop,
        };

        // Sale facts are fetched only for a Sold verdict, only when a lookup was supplied, and
        // only when the unit carries a sale line. In every other case facts stay null.
        if (verdict == SerialScanVerdict.Sold && sales is not null && unit.SoldSaleLineUid is { } soldLineUid)
        {
            facts = sales.FactsFor(soldLineUid);
        }

        return Task.FromResult(new SerialScanResult(unit, verdict, facts));
    }

    /// <summary>
    /// Only a code containing a space or hyphen is touched. For example, "1234 5678-9012 3456"
    /// becomes "1234567890123456" (16 digits). "AB-12" stays as typed because it is not all digits,
    /// and "123 456" stays because 6 digits is under 14. A code typed with no separators is passed
    /// through unchanged.
    /// </summary>
    private static string Normalise(string typed)
    {
        // A keyed code may carry spaces or hyphens grouping its digits. Where the rest is 14 to 16
        // digits, it is reduced to the digits alone; anything else is left as typed.
        if (typed.Length == 0 || !typed.Any(character => character == ' ' || character == '-'))
        {
            return typed;
        }

        // The folded result is checked with IsAsciiDigit afterwards, so only an all-ASCII-digit
        // string of 14 to 16 characters ever replaces what was typed.
        var digits = InputText.FoldDigits(typed.Replace(" ", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal));
        if (!digits.All(char.IsAsciiDigit) || digits.Length is < 14 or > 16)
        {
            return typed;
        }

        return digits;
    }
}
