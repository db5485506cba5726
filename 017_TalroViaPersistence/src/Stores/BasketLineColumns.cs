using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Why each basket line is priced as it is (34572), and the other per-line columns that travel with it:
/// MRP, batch, below-minimum approval, discount choice, device facts and promotion. Shared by every
/// store that writes or reads basket lines.
/// </summary>
internal static class BasketLineColumns
{
    /// <summary>How the row's price came to be. Paired with the minimum so a re-read reproduces the choice.</summary>
    internal static void Bind(sqlite3_stmt statement, int sourceIndex, int minimumIndex, CartLineInput line)
    {
        // Unavailable is stored as Hand, so a line whose price source was unavailable restores as
        // hand-priced; ReadSource never yields Unavailable for rows written here.
        raw.sqlite3_bind_int(statement, sourceIndex,
            line.PriceSource == PriceSource.Unavailable ? (int)PriceSource.Hand : (int)line.PriceSource);

        if (line.MinimumUnitPrice is Money minimum)
        {
            // The minimum is written as scaled units; the read side must supply the currency to
            // rebuild it.
            raw.sqlite3_bind_int64(statement, minimumIndex, minimum.ScaledUnits);
        }
        else
        {
            raw.sqlite3_bind_null(statement, minimumIndex);
        }
    }

    /// <summary>
    /// The MRP of a profit-split line; NULL for a line with no real MRP. This is the
    /// figure the first-sale rule's floor is derived from, so on restore the cashier must get it
    /// back: without it the reseller's share would be shown and sold as a discount against ~0.
    /// </summary>
    internal static void BindMrp(sqlite3_stmt statement, int index, CartLineInput line)
    {
        // Only a positive MRP is written; zero, negative or absent MRPs all become NULL and read
        // back as no MRP.
        if (MrpCeiling.Positive(line.Mrp) is Money mrp)
        {
            raw.sqlite3_bind_int64(statement, index, mrp.ScaledUnits);
        }
        else
        {
            raw.sqlite3_bind_null(statement, index);
        }
    }

    /// <inheritdoc cref="BindMrp"/>
    internal static Money? ReadMrp(sqlite3_stmt statement, int index, Currency currency) =>
        CatalogRead.NullableMoney(statement, index, currency);

    /// <summary>A line's apportioned cost batch (36464): two parallel columns, written once.</summary>
    internal static void BindBatch(sqlite3_stmt statement, int firstIndex, CartLineInput line)
    {
        // The batch uid and number take two adjacent columns starting at firstIndex; ReadBatch
        // expects the same layout.
        CatalogRead.BindNullableUid(statement, firstIndex, line.BatchUid);
        // The free text is carried whether or not a batch is known.
        raw.sqlite3_bind_text(statement, firstIndex + 1, line.BatchNo ?? string.Empty);
    }

    /// <inheritdoc cref="BindBatch"/>
    internal static (Guid? Batch, string BatchNo) ReadBatch(sqlite3_stmt statement, int firstColumn) =>
        (CatalogRead.NullableUid(statement, firstColumn),
         raw.sqlite3_column_text(statement, firstColumn + 1).utf8_to_string());

    /// <summary>
    /// The approver and approved figure for a row that explains why the line's price is below its
    /// minimum (35385). Both columns are bound together: a stamp with no figure (or the reverse)
    /// cannot be quoted to a printer or an auditor, so a half pair is not worth writing.
    /// </summary>
    internal static void BindBelowMinimumAuthorisation(sqlite3_stmt statement, int firstIndex, CartLineInput line)
    {
        if (line.BelowMinimumApproverUid is { } approver && line.BelowMinimumApprovedLineFigure is { } figure)
        {
            // The approver uid and the figure take two adjacent columns, firstIndex and firstIndex
            // + 1.
            SecurityRowStamp.BindUid(statement, firstIndex, approver);
            raw.sqlite3_bind_int64(statement, firstIndex + 1, figure.ScaledUnits);
        }
        else
        {
            raw.sqlite3_bind_null(statement, firstIndex);
            raw.sqlite3_bind_null(statement, firstIndex + 1);
        }
    }

    /// <summary>Both columns or neither (35385): a stamp without a figure is unreadable.</summary>
    internal static (Guid? Approver, Money? Figure) ReadBelowMinimumAuthorisation(
        sqlite3_stmt statement, int firstColumn, Currency currency)
    {
        Guid? approver = CatalogRead.NullableUid(statement, firstColumn);
        Money? figure = CatalogRead.NullableMoney(statement, firstColumn + 1, currency);

        // An approver without a figure, or a figure without an approver, reads back as neither, so
        // a row written by another path with a half pair never restores a partial authorisation.
        return approver is Guid name && figure is Money line
            ? (name, line)
            : (null, null);
    }

    /// <summary>Whether an incomplete discount quote is permitted to become committed evidence (35391).</summary>
    internal static void BindDiscountChoice(sqlite3_stmt statement, int index, CartLineInput line)
    {
        // The discount choice goes through ToStored and FromStored rather than a plain cast, so
        // the stored integer follows that mapping.
        raw.sqlite3_bind_int(statement, index, line.DiscountChoice.ToStored());
    }

    /// <inheritdoc cref="BindDiscountChoice"/>
    internal static DiscountChoice ReadDiscountChoice(sqlite3_stmt statement, int index)
    {
        return DiscountChoice.FromStored(raw.sqlite3_column_int(statement, index));
    }

    /// <inheritdoc cref="Bind(sqlite3_stmt,int,int,CartLineInput)"/>
    internal static PriceSource ReadSource(sqlite3_stmt statement, int index)
    {
        return (PriceSource)raw.sqlite3_column_int(statement, index);
    }

    /// <summary>
    /// A line's per-unit device and handset-condition facts (32274). The serial's uid, its number and
    /// the second IMEI take the first three columns; the captured fields go as a JSON snapshot in the
    /// fourth.
    /// </summary>
    internal static void BindDevice(sqlite3_stmt statement, int firstIndex, CartLineInput line)
    {
        if (line.SerialUid is { } serial)
        {
            SecurityRowStamp.BindUid(statement, firstIndex, serial);
        }
        else
        {
            raw.sqlite3_bind_null(statement, firstIndex);
        }

        // Serial number and second IMEI are never NULL: an absent value is stored as empty text
        // and reads back as "".
        raw.sqlite3_bind_text(statement, firstIndex + 1, line.SerialNo ?? string.Empty);
        raw.sqlite3_bind_text(statement, firstIndex + 2, line.Imei2 ?? string.Empty);
        if (line.Device is { } device)
        {
            raw.sqlite3_bind_text(statement,
                firstIndex + 3,
                System.Text.Json.JsonSerializer.Serialize(DeviceSnapshot.From(device)));
        }
        else
        {
            raw.sqlite3_bind_null(statement, firstIndex + 3);
        }
    }

    /// <inheritdoc cref="BindDevice"/>
    internal static (Guid? SerialUid, string SerialNo, string Imei2, LineDevice? Device) ReadDevice(
        sqlite3_stmt statement,
        int firstColumn,
        Currency currency)
    {
        // The serial uid column is read as a blob only when not NULL; it is written through
        // SecurityRowStamp.BindUid and read back with Uuid7Storage.FromBytes, so both must agree
        // on the byte layout.
        Guid? serial = raw.sqlite3_column_type(statement, firstColumn) == SQLITE_NULL
            ? null
            : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, firstColumn));

        string serialNo = raw.sqlite3_column_text(statement, firstColumn + 1).utf8_to_string();
        string imei2 = raw.sqlite3_column_text(statement, firstColumn + 2).utf8_to_string();
        // A NULL snapshot column restores as no device; the snapshot is deserialised with the
        // default JSON options, so its property names are the record's parameter names and
        // renaming them breaks reading rows already stored.
        LineDevice? device = raw.sqlite3_column_type(statement, firstColumn + 3) == SQLITE_NULL
            ? null
            : System.Text.Json.JsonSerializer
                .Deserialize<DeviceSnapshot>(raw.sqlite3_column_text(statement, firstColumn + 3).utf8_to_string())?
                .ToDevice(currency);

        return (serial, serialNo, imei2, device);
    }

    /// <summary>
    /// A line's applied promotion (33683), flattened across five nullable columns. Empty when the line
    /// was not sold at a promotion.
    /// </summary>
    internal static void BindPromotion(sqlite3_stmt statement, int firstIndex, CartLineInput line)
    {
        BindPromotion(statement, firstIndex, line.Promotion);
    }

    /// <inheritdoc cref="BindPromotion(sqlite3_stmt,int,CartLineInput)"/>
    internal static void BindPromotion(sqlite3_stmt statement, int firstIndex, LinePromotion? promotion)
    {
        if (promotion is not { } applied)
        {
            // All five promotion columns are nulled so a reused statement never keeps a previous
            // line's promotion; the reader checks only the first column for NULL.
            for (int i = 0; i < 5; i++)
            {
                raw.sqlite3_bind_null(statement, firstIndex + i);
            }

            return;
        }

        SecurityRowStamp.BindUid(statement, firstIndex, applied.Uid);
        raw.sqlite3_bind_text(statement, firstIndex + 1, applied.Name);
        raw.sqlite3_bind_int(statement, firstIndex + 2, (int)applied.Kind);
        // One column holds either the scaled percentage or the scaled per-unit amount, chosen by
        // Kind; ReadPromotion uses the kind column to decide how to interpret it, so the two must
        // stay in step.
        raw.sqlite3_bind_int64(statement, firstIndex + 3,
            applied.Kind == PromotionKind.Percentage ? applied.ScaledPercentage : applied.AmountPerUnit.ScaledUnits);
        raw.sqlite3_bind_int64(statement, firstIndex + 4, applied.EndsOn.DayNumber);
    }

    /// <inheritdoc cref="BindPromotion(sqlite3_stmt,int,CartLineInput)"/>
    internal static LinePromotion? ReadPromotion(sqlite3_stmt statement, int firstColumn, Currency currency)
    {
        // A NULL uid means no promotion; the other four columns are not inspected.
        if (raw.sqlite3_column_type(statement, firstColumn) == SQLITE_NULL)
        {
            return null;
        }

        Guid uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, firstColumn));
        string name = raw.sqlite3_column_text(statement, firstColumn + 1).utf8_to_string();
        int kind = raw.sqlite3_column_int(statement, firstColumn + 2);
        long value = raw.sqlite3_column_int64(statement, firstColumn + 3);
        // The end date is stored as its DateOnly day number, so it reads back as the same calendar
        // day with no time zone involved.
        DateOnly endsOn = DateOnly.FromDayNumber((int)raw.sqlite3_column_int64(statement, firstColumn + 4));

        // Any stored kind other than Percentage restores as an amount promotion.
        return kind == (int)PromotionKind.Percentage
            ? LinePromotion.OfPercentage(uid, name, value, endsOn)
            : LinePromotion.OfAmount(uid, name, Money.FromScaledUnits(value, currency), endsOn);
    }

    /// <summary>
    /// The captured handset facts in the persisted shape. A <c>null</c> field is a fact that was never
    /// recorded and is kept as such on the way back; only a missing note reads back as empty text.
    /// </summary>
    private sealed record DeviceSnapshot(
        string Code,
        int? Condition,
        int? Battery,
        int? Cycles,
        string Note,
        bool? CarrierLocked,
        bool? Pta,
        bool? LocksCleared,
        long? MinimumPriceE4,
        List<CoverSnapshot> Covers,
        List<CodeSnapshot>? Codes = null)
    {
        internal static DeviceSnapshot From(LineDevice device)
        {
            return new DeviceSnapshot(
                device.Code,
                device.Condition,
                device.BatteryHealthPercent,
                device.BatteryCycleCount,
                device.Note,
                device.CarrierLocked,
                device.PtaApproved,
                device.LocksCleared,
                device.MinimumPrice?.ScaledUnits,
                device.Covers.Select(cover => new CoverSnapshot(cover.Name, cover.EndsOn.DayNumber)).ToList(),
                device.Codes.Select(code => new CodeSnapshot(code.Code, code.Kind)).ToList());
        }

        /// <summary>
        /// Covers and Codes are null-guarded because older snapshots may lack them; Codes also
        /// defaults to null in the record for the same reason.
        /// </summary>
        internal LineDevice ToDevice(Currency currency) =>
            new(Code,
                Condition,
                Battery,
                Cycles,
                Note ?? string.Empty,
                CarrierLocked,
                Pta,
                LocksCleared,
                MinimumPriceE4 is { } scaled ? Money.FromScaledUnits(scaled, currency) : null,
                [.. (Covers ?? []).Select(cover => new LineDeviceCover(cover.Name, DateOnly.FromDayNumber(cover.EndsDay)))],
                [.. (Codes ?? []).Select(code => new LineDeviceCode(code.Code, code.Kind))]);
    }

    /// <summary>A held cover in its persisted shape: the date travels as the day number it is held as.</summary>
    private sealed record CoverSnapshot(string Name, int EndsDay);

    /// <summary>An extra device code on a device line, in the shape it is serialised as.</summary>
    private sealed record CodeSnapshot(string Code, int Kind);
}
