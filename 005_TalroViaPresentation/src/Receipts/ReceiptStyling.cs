using TalroVia.Application.Printing;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>The sale-receipt styling that comes from the tenant's profile.
/// </summary>
/// <remarks>
/// <para>
/// This is a receipt-only concern: presentation code passes one through where
/// it wants the receipt CORRECT, and <c>DocumentWorkspace</c> consumes
/// it. The customer direction is that these properties are receipt-only rather
/// than changes to the screens' own rendering, so nothing here touches the
/// table, the editor or the invoice worksheet.
/// </para>
/// <para>
/// Each property corresponds to one of the eight directed behaviours, and the
/// <c>With</c> names match the corresponding profile fields one-for-one so a
/// caller can read a profile straight across.
/// </para>
/// </remarks>
public sealed record ReceiptStyling(ReceiptDesign Design,
    string NationalTaxNumber,
    string SalesTaxNumber,
    MonochromeBitmap? UrduName,
    IReadOnlyList<MonochromeBitmap> UrduFooter,
    ReceiptPermanentLine PermanentLine)
{
    /// <summary>The drug-licence and registration block (directed behaviour 1) — or
    /// none at all, which is the default.</summary>
    /// <remarks>Receipt-only.</remarks>
    public ReceiptDrugLicence? DrugLicence { get; init; }

    /// <summary>The country facts — which label the country prints under, the
    /// number, and whether this country prints TAX INVOICE (directed behaviour 4).
    /// </summary>
    /// <remarks>
    /// Receipt-only.
    /// </remarks>
    public ReceiptTaxCountry? TaxCountry { get; init; }

    /// <summary>Produces batch's expiry — the batch named on a receipt line's <see cref="ReceiptLine.BatchId"/>.</summary>
    /// <remarks>
    /// A lookup rather than data: the receipt carries the batch only as a
    /// reference, so it can only be dated by asking something that knows the
    /// batches. <c>null</c> is the caller answering that it cannot, and a batch
    /// it does not know is dated by nothing — which is the correct answer to
    /// print for it, not an omission. The delegate must be cheap and must not
    /// throw; one that does is disabled for the document rather than repeated.
    /// </remarks>
    public Func<Guid, DateOnly?>? BatchExpiry { get; init; }

    /// <summary>Names a line's chosen unit — the unit named on a receipt line's
    /// <see cref="ReceiptLine.UnitGuid"/> (D5.1), or left blank.</summary>
    /// <remarks>
    /// A lookup rather than data, exactly like <see cref="BatchExpiry"/>: the
    /// receipt carries the unit only as an identity, and only the thing holding
    /// the catalogue can name it. The unit is the FIRST segment of the
    /// unit strip: the unit is "one full piece" and the strip is "how many
    /// loose pieces are left", so the unit MUST precede the remainder for the
    /// two segments to mean what they each mean. <c>null</c> — the caller cannot
    /// name, or the identity is one it does not know — leaves the strip empty
    /// without erasing the loose count.
    /// </remarks>
    public Func<string, string>? UnitName { get; init; }

    /// <summary>Formats a receiving-guid's barcode — the number a docket prints, at
    /// the register format (CODE128, <c>Code128Visibility.VisibleAndReadable</c>).
    /// </summary>
    /// <remarks>
    /// A lookup rather than data, exactly like <see cref="BatchExpiry"/> and
    /// <see cref="UnitName"/>: the codes live in the catalogue, and a receipt line
    /// carries only the unit's identity — the docket asks, with the same keyed
    /// parameter the register uses.
    /// <para>
    /// Keyed on the identity, not the item, deliberately: the unit is determined
    /// entirely by it and by nothing else another line could mean differently. Per
    /// ITEM the mixed-unit case printed one strip — the base unit's own — against
    /// lines paid as cartons, which defeats the strip's claim.
    /// </para>
    /// <para>
    /// <c>null</c> from the delegate is a valid answer and the line prints without
    /// a strip.
    /// </para>
    /// </remarks>
    public Func<Guid, bool, string>? BarcodeOf { get; init; }

    /// <summary>The warranty sold with a receipt line's unit — the warranty named on the
    /// line's <see cref="ReceiptLine.SaleItemId"/> (directed behaviour 8).</summary>
    /// <remarks>
    /// A lookup rather than data: the receipt carries the warranty only as the
    /// unit it belongs to, and only the sale knows which sold warranty — if any —
    /// was taken on that unit. It is keyed on the SALE UNIT, not the item,
    /// because one line holds several units and only one of them can carry it.
    /// <para>
    /// <c>null</c>, or a unit with no sold warranty, prints nothing: no pharmacy
    /// took a warranty, and the docket must not invent one.
    /// </para>
    /// </remarks>
    public Func<Guid, IReadOnlyDictionary<int, SoldWarranty>>? WarrantyOf { get; init; }

    /// <summary>W — The unit's credential, looked up by the <c>PurchaseItem</c> it was received under. Only
    /// consulted when the line's <c>UnitGuid</c> is <see cref="Guid.Empty"/> (no <c>SaleItem</c>).</summary>
    public Func<Guid, IReadOnlyDictionary<int, UnitFactsCopy>>? UnitFactsOf { get; init; }

    /// <summary>Draws a receipt line's barcode strip — the strip a CODE128 code
    /// encodes, sized to the docket at its foot (behaviour change 2).</summary>
    /// <remarks>
    /// A delegate rather than a reference because the canvas that draws it is
    /// presentation's and the renderer is Application's: this is the seam. It
    /// receives the code AND the unit's printable INFORMATION (<see cref="ReceiptLine.UnitInformation"/>)
    /// beside it, so a unit's strip tells the customer what they are taking as well
    /// as carrying the code that identifies it — the information printed into the
    /// strip itself, nowhere else. The information is per unit — no independent code
    /// reaches this seam: the unit strip only ever reads a unit's stored code as-is,
    /// and a printed code is read by this database's scanner, whose recognised
    /// symbologies are the linear ones — so a strip that differed between two units
    /// of the same item would not scan where the scan screen finds the unit.
    /// </remarks>
    public Func<ReceiptCodeStripRequest, MonochromeBitmap>? CodeStrip { get; init; }

    /// <summary>The tenant's display name as artwork, or <c>null</c> when it has
    /// none — the spot-UV fallback (directed behaviour 6).</summary>
    public MonochromeBitmap? Name { get; init; }

    /// <summary>Paints the barcode digits in their own face — or declines, and
    /// the digits are drawn as ever.</summary>
    /// <remarks>
    /// Receipt-only and optional: receipts, the session report and the legacy docket have
    /// no Urdu face, and the digits keep the IBM-derived face they always had. A bitmap,
    /// like every other decorated part of a receipt — the unit strip is a bitmap already,
    /// and Avalonia's PDF export does not carry WPF's Core Text fallback, so this is how
    /// a mixed-skeleton barcode stays correct in the digital artefact as well.
    /// </remarks>
    public ReceiptTextPainter? TextPainter { get; init; }

    /// <summary>A tenant with nothing configured: plain receipt, no artwork.</summary>
    /// <remarks>
    /// What a receipt used before any of this existed — and what it still is
    /// when a tenant has configured nothing, which is the default-off rule.
    /// <para>
    /// The two drawn lines fall back where a profile left them BLANK — which a
    /// fresh tenant is until its creation step writes them (Finding A#1). A tenant
    /// that GENUINELY chose a permanently empty line LOSES THE LINE: callers must
    /// resolve through <c>PermanentDocumentContent.ReceiptLines(tenant) ??</c>
    /// rather than relying on a null send reaching the fallback here.
    /// </para>
    /// </remarks>
    public static ReceiptStyling Classic(ReceiptPermanentLine permanentLine) => new(
        ReceiptDesign.Classic,
        NationalTaxNumber: string.Empty,
        SalesTaxNumber: string.Empty,
        UrduName: null,
        UrduFooter: [],
        PermanentLine: permanentLine);
}

/// <summary>The drug-licence block a receipt prints (directed behaviour 1) — and the
/// word from WHICH it is printed.</summary>
/// <remarks>
/// <para>
/// Receipt-only, and deliberately so: this is what <c>DocumentWorkspace</c>
/// prints, and nothing here is given to the editor, the table or the invoice
/// worksheet.
/// </para>
/// <para>
/// It is shaped like <c>ReceiptTaxCountry</c> and <c>TaxInvoiceLabels</c> though
/// it carries no behaviour of its own beyond emptiness: it is pure input, so it
/// ships in one commit and the drawing behind it can be withdrawn without
/// leaving the data behind it (behaviour-change 7).
/// </para>
/// <para>
/// <b>Every field is a label that travels WITH its value.</b> That is why
/// <see cref="LicenceLabel"/> and <see cref="RegistrationLabel"/> are here at
/// all: the “D-” and the “R-” a pharmacist reads are part of the fact, and a
/// number printed without the word above it is ambiguous on a docket that
/// also carries a registration number — the customer's own objection, from
/// their 2026-07-23 site report, was that they could not tell them apart.
/// They ARE editable, exactly like <c>ReceiptTaxCountry.Label</c>: a store's
/// licence is not always the “D-” one, and a property nobody can change is a
/// worse outcome than a receipt that says what a pharmacist's licence is.
/// </para>
/// <para>
/// The labels are <c>ResourceKey</c>s rather than strings because this record
/// sits in the PRESENTATION project, which already owns the UI catalogue
/// (<c>LocalisationCatalogue</c>) and its <c>Resolve</c> — the same reason
/// <c>ReceiptTaxCountry</c> defers width-fitting until it is drawn. On a
/// receipt the key is resolved against the Latin catalogue once, and what the
/// drawing layer receives is a string. No new resource entry is needed: the
/// keys are the ones the customer's wording already used.
/// </para>
/// <para>
/// <b>An absent number, an absent pharmacist and an absent LABEL all print what
/// was printed before this existed: nothing.</b> That is the default-off rule.
/// A receipt that quietly grew a field a pharmacy never filled in is
/// the same failure in the other direction — a wrong number printed beats a
/// blank, which was the customer's own objection — so nothing here can change a
/// receipt without the profile saying so.
/// </para>
/// </remarks>
public sealed record ReceiptDrugLicence(
    ResourceKey LicenceLabel,
    string LicenceNumber,
    string PharmacistName,
    ResourceKey RegistrationLabel,
    string RegistrationNumber)
{
    /// <summary>Whether a licence number is present.</summary>
    public bool HasLicence => LicenceNumber.Trim().Length > 0;

    /// <summary>Whether a pharmacist's name is present.</summary>
    public bool HasPharmacist => PharmacistName.Trim().Length > 0;

    /// <summary>Whether the block has anything to print at all.</summary>
    public bool HasAnything => HasLicence || HasPharmacist;
}

/// <summary>A receipt's country block: which label the country prints under, the
/// number, and whether this country prints <b>TAX INVOICE</b> (behaviour change 4).</summary>
/// <remarks>
/// <para>
/// This is the stopgap's <c>ReceiptTaxCountry</c> with the Pakistani defaults
/// replaced by none at all. The two differed only in their default VALUES, and
/// the defaults are the whole of references 3 and 4: that record could not print
/// a Bangladeshi BIN, and it printed a Pakistani number under “BIN:” for a
/// Pakistani store that had typed nothing — which is not old behaviour but an
/// invented label. This one wants to be IDENTICAL to a receipt built before any
/// of it existed, and that is only true with neither of those fields invented.
/// </para>
/// <para>
/// Receipt-only, like everything in this file: <c>DocumentWorkspace</c> prints
/// it, and nothing here is given to the editor, the table or the invoice
/// worksheet.
/// </para>
/// </remarks>
public sealed record ReceiptTaxCountry(
    string Label,
    string Number,
    bool IsTaxInvoiceCountry)
{
    /// <summary>Whether the row has anything to print.</summary>
    public bool HasNumber => Number.Trim().Length > 0;
}
