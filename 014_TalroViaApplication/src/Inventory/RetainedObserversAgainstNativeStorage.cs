using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// What can be asked of held serials.
/// </summary>
/// <param name="ProductUid">The product whose units are asked for.</param>
/// <param name="IncludeSold">
/// Whether a sold unit appears after those still on a shelf (the scan's own answer, which only
/// names what is held).
/// </param>
/// <remarks>
/// Units are not product children; the serials of a product are owned here,
/// by the inventory capability that does the search, and not read off the product.
/// </remarks>
public readonly record struct SerialQuery(Guid ProductUid, bool IncludeSold = true);

/// <summary>
/// The serials this device holds, and the only way anything writes one.
/// </summary>
/// <remarks>
/// A serial is an individual unit, its code unique in the business, which is what
/// finds it from a barcode scan. Its movement lives in the stock account,
/// not here: this holds the unit itself. A serial has no branch of its own,
/// so a reader judges which units are its from the record that brought each unit here.
///
/// <para>Code is searched within a product, not across products: a code is the product's
/// observed label, and the same number can legitimately appear on two different products
/// (IMEI reuse, a known gap). Searching across products would be a business
/// rule this capability has no authority to apply.</para>
/// </remarks>
public interface ISerialStore
{
    /// <summary>The serial with this identity, or <c>null</c> for one that was never recorded.</summary>
    Serial? Find(Guid uid);

    /// <summary>The serial bearing this code, the unit a scan at the serial step names.</summary>
    Serial? FindByCode(string code);

    /// <summary>Every serial a query names, ordered by code then identity.</summary>
    IReadOnlyList<Serial> List(SerialQuery query);

    /// <summary>
    /// Records a new unit. The host owns identity: the uid comes with the record.
    /// A code that is already held raises a <see cref="ConcurrencyConflict"/>'s sibling
    /// <see cref="DuplicateDeviceCode"/>, since a code bearing two units makes a scan ambiguous
    /// and no saved fact may do that.
    /// </summary>
    void Add(Serial serial);

    /// <summary>
    /// Replaces a recorded unit whose reading has not moved. A reading that has moved since it
    /// was read raises a <see cref="ConcurrencyConflict"/>, so the one who looked first does
    /// not retire a later sale.
    /// </summary>
    void Update(Serial serial);

    /// <summary>
    /// The serials among <paramref name="codes"/> this device already holds, keyed by code. An
    /// empty code, a repeated code, and a code unknown here are all left out.
    /// </summary>
    IReadOnlyDictionary<string, Serial> FindByCodes(IReadOnlyCollection<string> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        var found = new Dictionary<string, Serial>(StringComparer.Ordinal);
        foreach (string code in codes)
        {
            // Blank codes are never looked up, and a code seen before is skipped so each distinct
            // code costs one lookup; comparison is ordinal, so codes differing only in case are
            // separate.
            if (string.IsNullOrWhiteSpace(code) || found.ContainsKey(code))
            {
                continue;
            }

            Serial? serial = FindByCode(code);
            if (serial is not null)
            {
                // A code with no held serial adds nothing, so the result can hold fewer entries
                // than codes were given, down to none.
                found[code] = serial;
            }
        }

        return found;
    }

    /// <summary>
    /// The codes recorded under one serial this device holds; an empty collection for a serial
    /// that is not held or was recorded without one.
    /// </summary>
    IReadOnlyList<DeviceCode> Codes(Guid uid) => Find(uid)?.Codes ?? [];

    /// <summary>
    /// Replaces a recorded unit's facts. Unless a store does its own folding, this replaces the
    /// unit through <see cref="Update"/> and answers <c>true</c>.
    /// </summary>
    /// <returns><c>true</c> when the unit was replaced.</returns>
    bool UpdateFacts(Serial serial)
    {
        // Any conflict Update raises passes straight through; true is answered only when Update
        // returned.
        Update(serial);
        return true;
    }
}
