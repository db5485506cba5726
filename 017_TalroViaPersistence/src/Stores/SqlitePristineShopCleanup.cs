/*
 * Deletes the seeded catalogue rows named in a SeedRemovalRequest, but only while every table in
 * OwnRecords is empty. RemoveAsync hands its work to MaintenanceGuardScope.RunAsync, with an actor
 * built from the caller's uid and the constructor's branch, device and version. Inside, WhyNot is
 * checked again on the guard's connection before any delete. DeleteNamed and DeleteUids run one
 * parameterised DELETE per distinct entry and add up sqlite3_changes into per-kind totals. Each
 * DELETE carries its own NOT IN tests, so rows still referenced stay in place without failing the
 * removal.
 */
using TalroVia.Application.Settings;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Removes the starter content a business type seeded (categories, brands, units, scale barcode
/// templates and variant attributes) while the shop is still pristine: refused once the shop has
/// recorded a document of its own, and a seeded row that a product still uses stays. The removal
/// runs inside the maintenance guard, in one transaction with its raised and lowered audit rows.
/// </summary>
public sealed class SqlitePristineShopCleanup : IPristineShopCleanup
{
    /// <summary>The shop's own records, each with the words a refusal names it by.</summary>
    private static readonly (string Table, string Words)[] OwnRecords =
    [
        ("sale", "a sale is recorded"),
        ("return_document", "a return is recorded"),
        ("stock_ledger", "a stock movement is recorded"),
        ("purchase_bill", "a purchase bill is recorded"),
        ("goods_receipt", "a goods receipt is recorded"),
        ("party_ledger", "a customer or supplier account entry is recorded"),
        ("expense", "an expense is recorded"),
    ];

    private readonly DatastoreWriter writer;
    private readonly MaintenanceGuardScope guard;
    /// <summary>
    /// The device ordinal, branch uid and app version go into the MaintenanceActor of every
    /// removal; Storage turns the uids into 16-byte form.
    /// </summary>
    private readonly int deviceOrdinal;
    private readonly Guid branchUid;
    private readonly string appVersion;

    public SqlitePristineShopCleanup(DatastoreWriter writer, MaintenanceGuardScope guard, int deviceOrdinal, Guid branchUid, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(guard);
        ArgumentNullException.ThrowIfNull(appVersion);
        this.writer = writer;
        this.guard = guard;
        this.deviceOrdinal = deviceOrdinal;
        this.branchUid = branchUid;
        this.appVersion = appVersion;
    }

    /// <summary>Why the starter content cannot be removed, or null when the shop has recorded nothing of its own.</summary>
    public Task<string> WhyNotAsync(CancellationToken cancellationToken) =>
        Task.FromResult(writer.Read(WhyNot)!);

    /// <inheritdoc />
    public async Task<SeedRemovalResult> RemoveAsync(SeedRemovalRequest request, string reason, Guid actorUid, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty request returns success with no counts and never enters the maintenance guard.
        if (request.IsEmpty)
        {
            return new SeedRemovalResult(true, null, new Dictionary<string, int>());
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        string? refusal = null;
        var actor = new MaintenanceActor(Storage(actorUid), Storage(branchUid), deviceOrdinal, appVersion);
        // A blank or whitespace reason is passed to the guard as "clean start".
        await guard.RunAsync(string.IsNullOrWhiteSpace(reason) ? "clean start" : reason, actor, connection =>
        {
            // Checked again inside the transaction: a record written since the caller asked wins.
            refusal = WhyNot(connection);
            // A refusal ends the work before any delete, and the method then returns Refused with
            // those words.
            if (refusal is not null)
            {
                return;
            }

            // Category names match ignoring case, so one name can remove several rows. A category
            // still used by a product, or still some category's parent, stays. Request order
            // matters: with [Drinks, Soft Drinks], where Drinks parents Soft Drinks, Drinks stays
            // and Soft Drinks goes. Listed the other way round, both go.
            counts["categories"] = DeleteNamed(connection, request.Categories,
                "DELETE FROM category WHERE name = ?1 COLLATE NOCASE"
                + " AND uid NOT IN (SELECT category_uid FROM product WHERE category_uid IS NOT NULL)"
                + " AND uid NOT IN (SELECT parent_uid FROM category WHERE parent_uid IS NOT NULL);");
            counts["brands"] = DeleteNamed(connection, request.Brands,
                "DELETE FROM brand WHERE name = ?1 COLLATE NOCASE"
                + " AND uid NOT IN (SELECT brand_uid FROM product WHERE brand_uid IS NOT NULL);");
            // Units match their code exactly. A unit stays while a product or pack uses it or
            // another unit names it as its base. The code <> ?1 test stops a unit whose base_code
            // is its own code from keeping itself.
            counts["units"] = DeleteNamed(connection, request.Units,
                "DELETE FROM unit WHERE code = ?1"
                + " AND code NOT IN (SELECT unit_code FROM product WHERE unit_code IS NOT NULL)"
                + " AND code NOT IN (SELECT unit_code FROM product_pack WHERE unit_code IS NOT NULL)"
                + " AND code NOT IN (SELECT base_code FROM unit WHERE base_code IS NOT NULL AND code <> ?1);");
            // Scale templates are removed by uid with no usage test.
            counts["scale_templates"] = DeleteUids(connection, request.ScaleTemplateUids,
                "DELETE FROM barcode_template WHERE uid = ?1;");
            counts["attributes"] = DeleteNamed(connection, request.Attributes,
                "DELETE FROM product_attribute WHERE code = ?1"
                + " AND uid NOT IN (SELECT attribute_uid FROM variant_attribute_value WHERE attribute_uid IS NOT NULL);");
            // This clears every value row whose attribute is gone, not only values of attributes
            // removed in this call. These removals are not counted.
            SqliteCall.Execute(connection.Handle,
                "DELETE FROM product_attribute_value WHERE attribute_uid NOT IN (SELECT uid FROM product_attribute);");
        }, cancellationToken).ConfigureAwait(false);

        return refusal is null ? new SeedRemovalResult(true, null, counts) : SeedRemovalResult.Refused(refusal);
    }

    private static string? WhyNot(DatastoreConnection connection)
    {
        foreach (var (table, words) in OwnRecords)
        {
            // Tables are tried in OwnRecords order, and the first with any row decides the words.
            // A shop with both sales and expenses is refused as "a sale is recorded".
            if (CatalogRead.Count(connection, "SELECT EXISTS (SELECT 1 FROM " + table + ");", null) != 0)
            {
                return words;
            }
        }

        return null;
    }

    private static int DeleteNamed(DatastoreConnection connection, IReadOnlyList<string> names, string sql)
    {
        var removed = 0;
        // Blanks are skipped and ordinal Distinct drops exact repeats. "Snacks" and "snacks" both
        // run, but under a NOCASE match the second deletes 0 rows, so the total stays right.
        foreach (var name in names.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal))
        {
            SecurityRowStamp.Execute(connection, sql, statement => sqlite3_bind_text(statement, 1, name));
            // sqlite3_changes gives the rows this DELETE just removed, so each name adds only its
            // own count.
            removed += sqlite3_changes(connection.Handle);
        }

        return removed;
    }

    private static int DeleteUids(DatastoreConnection connection, IReadOnlyList<Guid> uids, string sql)
    {
        var removed = 0;
        foreach (var uid in uids.Distinct())
        {
            SecurityRowStamp.Execute(connection, sql, statement => SecurityRowStamp.BindUid(statement, 1, uid));
            removed += sqlite3_changes(connection.Handle);
        }

        return removed;
    }

    private static byte[] Storage(Guid id)
    {
        var value = new byte[16];
        Uuid7Storage.WriteBytes(id, value);
        return value;
    }
}
