/*
 * Turns finalised sales into print jobs on a receipt spooler and words the receipt markers and the
 * unpaid-bill text. Each public call reads the terminal's receipt settings afresh from the
 * composition delegate. When a paper width is given and a per-width delegate exists, that delegate
 * is used instead. Hand decides from printer presence and the print policy whether a receipt
 * prints at all; when it does not, a drawer kick can still be queued on its own. The private
 * Compose prints a store credit voucher sheet in place of the normal receipt whenever the document
 * carries one. A normal receipt gets a QR only when a key and a business reference exist.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Capabilities;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.Sales;

/// <summary>Hands finalised sales to the receipt spooler: composes the receipt for the terminal's
/// settings, prints it by the print policy (with copies), and kicks the drawer when the sale asks
/// for it. Also composes and prints the unpaid-bill slip.</summary>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class SpoolingSaleReceipts : ISaleReceiptHandoff
{
    private readonly IReceiptSpooler spooler;
    /// <summary>
    /// Invoked on every call rather than held, so a receipt always reflects the settings current at
    /// that moment.
    /// </summary>
    private readonly Func<ReceiptComposition> composition;
    /// <summary>
    /// Consulted only when a caller names a paper width; otherwise the calls fall back to the plain
    /// composition.
    /// </summary>
    private readonly Func<PaperWidth, ReceiptComposition>? compositionOn;
    private readonly Func<ReceiptQrKey>? qrKey;
    /// <summary>
    /// An absent printer probe or drawer setting counts as true, so with neither supplied a printer
    /// is assumed and a drawer-opening sale opens the drawer.
    /// </summary>
    private readonly Func<bool>? hasReceiptPrinter;
    private readonly Func<bool>? drawerOnSale;

    public SpoolingSaleReceipts(
        IReceiptSpooler spooler,
        Func<ReceiptComposition> composition,
        Func<ReceiptQrKey>? qrKey = null,
        Func<bool>? hasReceiptPrinter = null,
        Func<bool>? drawerOnSale = null,
        Func<PaperWidth, ReceiptComposition>? compositionOn = null)
    {
        ArgumentNullException.ThrowIfNull(spooler);
        ArgumentNullException.ThrowIfNull(composition);
        this.spooler = spooler;
        this.composition = composition;
        this.compositionOn = compositionOn;
        this.qrKey = qrKey;
        this.hasReceiptPrinter = hasReceiptPrinter;
        this.drawerOnSale = drawerOnSale;
    }

    public string UnpaidBand() =>
        composition().Languages.Primary.Text(PrintingStringKeys.MarkerUnpaid);

    /// <summary>
    /// Fills the business name and the bill total, formatted the terminal's way, into the localised
    /// message template; placeholder keys are matched ordinally.
    /// </summary>
    public string UnpaidBillMessage(FinalisedDocumentReceipt bill)
    {
        ArgumentNullException.ThrowIfNull(bill);
        var terminal = composition();
        return terminal.Languages.Primary.Text(
            UnpaidBillStringKeys.WhatsAppMessage,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["business"] = terminal.BusinessName,
                ["total"] = terminal.Formats.Amount(bill.Totals.Total),
            });
    }

    public PrintTicket? PrintUnpaidBill(FinalisedDocumentReceipt bill, string preparedBy, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(bill);
        ArgumentNullException.ThrowIfNull(preparedBy);
        // With no printer, nothing is queued and the caller gets null instead of a ticket.
        if (!(hasReceiptPrinter?.Invoke() ?? true))
        {
            return null;
        }
        // The unpaid slip is a single job and never opens the drawer.
        return spooler.Enqueue(ComposeUnpaidBillSlip(bill, preparedBy, at), false);
    }

    public ReceiptDocument ComposeUnpaidBillSlip(FinalisedDocumentReceipt bill, string preparedBy, DateTimeOffset at, PaperWidth? roll = null)
    {
        ArgumentNullException.ThrowIfNull(bill);
        ArgumentNullException.ThrowIfNull(preparedBy);
        var terminal = roll is { } width && compositionOn is not null
            ? compositionOn(width)
            : composition();
        // The QR slot stays null, so an unpaid slip carries no QR; the unpaid marker with preparer
        // and time takes the marker slot instead.
        return ReceiptComposer.Compose(
            terminal.Languages.Primary,
            bill,
            terminal.BusinessName,
            terminal.Formats,
            null,
            ReceiptComposer.UnpaidMarker(terminal.Languages.Primary, preparedBy, at),
            terminal.Logo,
            terminal.ShowsBatch,
            terminal.SpellsTotal,
            terminal.Languages.Second,
            terminal.BusinessAddress,
            terminal.BusinessPhone,
            terminal.Styling);
    }

    public SaleReceiptHandoff Hand(FinalisedDocumentReceipt document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var terminal = composition();
        bool printerPresent = hasReceiptPrinter?.Invoke() ?? true;
        // The drawer opens only when the document asks for it and the terminal setting allows it.
        bool openDrawer = document.OpensDrawer && (drawerOnSale?.Invoke() ?? true);
        // For example, a present printer under a policy that withholds automatic printing for this
        // total still skips the receipt and reaches the drawer-only path below.
        if (!printerPresent || !PrintPolicyDecision.PrintsAutomatically(terminal.Policy, document.Totals.Total, terminal.Threshold))
        {
            // The drawer kick is queued on its own even though no receipt prints.
            PrintTicket? kick = openDrawer
                ? spooler.EnqueueDrawerKick(document.DocumentUid, document.BusinessNumber)
                : null;
            // Reports nothing printed; with no kick, the job id is Guid.Empty and the target is
            // empty, and the drawer flag follows whether a kick was queued.
            return new SaleReceiptHandoff(
                false,
                kick?.JobUid ?? Guid.Empty,
                kick?.TargetName ?? string.Empty,
                kick.HasValue,
                0,
                null);
        }
        // Only the first queued copy carries the drawer kick; its ticket is the one reported.
        var ticket = EnqueueCopies(Compose(document, terminal), terminal.Copies, openDrawer, spooler);
        return new SaleReceiptHandoff(true, ticket.JobUid, ticket.TargetName, ticket.DrawerKicked, ticket.UnrepresentableCharacters, null);
    }

    public ReceiptDocument Compose(FinalisedDocumentReceipt document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Compose(document, composition());
    }

    public PrintTicket PrintFirstCopy(FinalisedDocumentReceipt document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var terminal = composition();
        // Queues the terminal's configured number of copies, none of them opening the drawer, even
        // for a drawer-opening sale.
        return EnqueueCopies(Compose(document, terminal), terminal.Copies, false, spooler);
    }

    public PrintTicket PrintFirstCopy(FinalisedDocumentReceipt document, IReceiptSpooler printerSpooler, PaperWidth roll)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(printerSpooler);
        // The roll width picks the per-width composition when one is configured.
        var terminal = compositionOn is not null ? compositionOn(roll) : composition();
        return EnqueueCopies(Compose(document, terminal), terminal.Copies, false, printerSpooler);
    }

    /// <summary>Whether the terminal has a receipt printer; with no probe configured one is assumed.</summary>
    public bool HasReceiptPrinter => hasReceiptPrinter?.Invoke() ?? true;

    /// <summary>The marker a reprinted copy carries, worded in the terminal's receipt language.</summary>
    public ReceiptMarker CopyMarker(ReceiptMarkerKind kind, int copyNumber, DateTimeOffset at)
    {
        var terminal = composition();
        var primary = terminal.Languages.Primary;
        // Any kind other than the two void kinds is worded as a plain duplicate.
        var banner = primary.Text(kind switch
        {
            ReceiptMarkerKind.Void => PrintingStringKeys.MarkerVoid,
            ReceiptMarkerKind.VoidDuplicate => PrintingStringKeys.MarkerVoidDuplicate,
            _ => PrintingStringKeys.MarkerDuplicate,
        });
        // The copy number is formatted with the invariant culture, so its digits do not change
        // with the operator's locale.
        var attribution = primary.Text(PrintingStringKeys.MarkerAttribution, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["copy"] = copyNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            // The shop's own date and time, as the rest of the receipt shows them.
            ["at"] = terminal.Formats.DateAndTime(at),
        });
        return new ReceiptMarker(kind, banner, attribution, copyNumber);
    }

    /// <summary>Prints one marked copy of the document, on the given printer or the terminal's own; a copy never opens the drawer.</summary>
    public PrintTicket PrintCopy(FinalisedDocumentReceipt document, ReceiptMarker marker, IReceiptSpooler? printerSpooler = null, PaperWidth? roll = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(marker);
        var terminal = roll is { } width && compositionOn is not null ? compositionOn(width) : composition();
        // The marker passes through to the receipt composer, or into the voucher sheet when the
        // document carries a voucher.
        return (printerSpooler ?? spooler).Enqueue(Compose(document, terminal, marker), false);
    }

    /// <summary>Enqueues the receipt once (opening the drawer if asked) and then the further
    /// copies, capped at 99 in all.</summary>
    private static PrintTicket EnqueueCopies(ReceiptDocument receipt, int copies, bool openDrawer, IReceiptSpooler queue)
    {
        var first = queue.Enqueue(receipt, openDrawer);
        // The first job is always queued, even with zero or negative copies. Three copies run the
        // loop for copy 1 and 2, giving three jobs in all. A count of 150 is capped at 99 jobs.
        for (int copy = 1; copy < Math.Min(copies, 99); copy++)
        {
            queue.Enqueue(receipt, false);
        }
        return first;
    }

    // A document that carries a store credit voucher prints the voucher as one sheet, not the document's receipt.
    private ReceiptDocument Compose(FinalisedDocumentReceipt document, ReceiptComposition terminal, ReceiptMarker? marker = null) =>
        StoreCreditVoucherComposer.Sheet(terminal.Languages.Primary, terminal.Formats, document,
            terminal.BusinessName, terminal.BusinessAddress, terminal.BusinessPhone) is { } voucher
        ? new ReceiptDocument(document.DocumentUid, document.BusinessNumber, StoreCreditVoucherComposer.Elements(voucher), marker)
        : ReceiptComposer.Compose(
            terminal.Languages.Primary,
            document,
            terminal.BusinessName,
            terminal.Formats,
            Qr(document, terminal),
            marker,
            terminal.Logo,
            terminal.ShowsBatch,
            terminal.SpellsTotal,
            terminal.Languages.Second,
            terminal.BusinessAddress,
            terminal.BusinessPhone,
            terminal.Styling);

    private ReceiptQr? Qr(FinalisedDocumentReceipt document, ReceiptComposition terminal)
    {
        var key = qrKey?.Invoke();
        // With no key configured, or an empty business reference, the receipt has no QR of its
        // own.
        if (key is null || terminal.BusinessReference.Length == 0)
        {
            return null;
        }
        // The payload binds the business reference, document number, business day and the total in
        // scaled units, signed with the key.
        string payload = ReceiptQrCodec.Encode(
            new ReceiptQrPayload(terminal.BusinessReference, document.BusinessNumber, document.BusinessDay, document.Totals.Total.ScaledUnits),
            key,
            "SP1");
        // The final slot content comes from the document's tax regime, the authority's QR payload
        // and the payload just encoded.
        return ReceiptQrSlot.Resolve(document.TaxRegime, document.AuthorityQrPayload, payload);
    }
}
