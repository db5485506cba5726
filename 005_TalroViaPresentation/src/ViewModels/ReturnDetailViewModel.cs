/*
 * Builds a display model for one recorded return out of a ReturnHistoryDetail. The constructor
 * does all the work once: it turns status and outcome into labels and tones, and formats the
 * identity cells, returned lines, totals, settlements, original-sale figures, replacement lines
 * and stock movements through the formatter, the words table and the name lookups. The flag
 * properties afterwards read back from Source or from the lists already built. Every text label
 * goes through the dictionary indexer, so a missing key throws KeyNotFoundException during
 * construction.
 */
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Return detail in the standard document body.
/// </summary>
public sealed class ReturnDetailViewModel
{
    public ReturnDetailViewModel(ReturnHistoryDetail detail, IValueFormatter formatter, IReadOnlyDictionary<string, string> words,
        ReturnHistoryNames lookups)
    {
        Source = detail;

        var header = detail.Header;
        Number = header.Number;

        // Any status other than Replaced or Voided falls to the standing label.
        Status = words[header.Status switch
        {
            ReturnStatusKind.Replaced => "status_replaced",
            ReturnStatusKind.Voided => "status_voided",
            _ => "status_standing"
        }];
        // The tone follows the same three cases as the label above: Replaced warns, Voided is
        // danger, everything else is neutral.
        StateTone = header.Status switch
        {
            ReturnStatusKind.Replaced => StatusTone.Warn,
            ReturnStatusKind.Voided => StatusTone.Danger,
            _ => StatusTone.Neutral
        };
        // Any outcome other than Exchange is shown as a refund, and the tone on the next line
        // follows the same split.
        Outcome = words[header.Outcome == ReturnOutcomeKind.Exchange ? "exchange" : "refund"];
        Tone = header.Outcome == ReturnOutcomeKind.Exchange ? StatusTone.Info : StatusTone.Positive;

        // Cell takes its label from words. The original-sale cell shows the without-invoice text
        // instead of a number, and drops left-to-right layout in that case. BranchName is
        // optional, so a missing delegate or an empty name becomes the unknown label through
        // Known.
        Cells =
        [
            Cell("date", RecordText.KeepTimeTogether(formatter.DateAndTime(header.OccurredAtUtc)), emphasis: true),
            new IdentityCell(words["original_sale"], header.WithoutInvoice ? words["without_invoice"] : header.SaleNumber,
                IsLeftToRight: !header.WithoutInvoice),
            Cell("branch", Known(lookups.BranchName?.Invoke(header.BranchUid) ?? string.Empty)),
            Cell("register", Known(lookups.RegisterName(header.RegisterUid))),
            Cell("processor", EmployeeName(header.UserUid)),
            Cell("customer", header.CustomerName.Length == 0 ? words["walk_in"] : header.CustomerName)
        ];
        // A Guid.Empty approver means nobody approved the return.
        Approval = header.ApproverUid == Guid.Empty ? words["no_approval"] : EmployeeName(header.ApproverUid);

        Lines = [.. detail.Lines.Select(row =>
        {
            var line = row.Line;
            // Quarantine and WriteOff are named whatever Restocked says. Other dispositions depend
            // on Restocked alone. The tone at the end is Positive only for Sellable, so a line
            // that reads "sellable" under another disposition still gets the Warn tone.
            var fate = line.Disposition switch
            {
                ReturnDisposition.Quarantine => words["held"],
                ReturnDisposition.WriteOff => words["write_off"],
                _ => line.Restocked ? words["sellable"] : words["no_stock"]
            };
            // An empty line reason falls back to the header reason. Serial and Imei2 are joined
            // with " · " after empty codes are dropped, so "A1" and "" give just "A1". The
            // destination stays blank for Guid.Empty.
            return new ReturnHistoryLineViewModel(
                line.ProductName,
                PackQuantityText.Plain(formatter, line.Quantity, line.InPack),
                formatter.AmountPlain(line.UnitPrice),
                formatter.AmountPlain(line.Net),
                line.Reason.Length == 0 ? header.Reason : line.Reason,
                string.Join(" · ", new[] { row.Serial, row.Imei2 }.Where(code => code.Length > 0)),
                fate,
                line.DestinationLocationUid == Guid.Empty ? string.Empty : lookups.LocationName(line.DestinationLocationUid),
                line.Disposition == ReturnDisposition.Sellable ? StatusTone.Positive : StatusTone.Warn);
        })];

        // Only goods and tax go in this band; the grand total is kept apart in Total.
        Summary =
        [
            new DocumentSummaryRow(words["goods"], formatter.AmountPlain(detail.Document.Goods), Primary: false),
            new DocumentSummaryRow(words["tax"], formatter.AmountPlain(detail.Document.Tax), Primary: false),
        ];
        Total = formatter.AmountPlain(header.Total);
        Reason = header.Reason;
        Note = header.Note;

        // A non-zero account reduction is inserted at index 0 so it heads the settlement list. A
        // zero reduction is left out.
        var settlements = header.Settlement.Select(row => new SalePaymentViewModel(row.MethodName,
            formatter.AmountPlain(row.Amount), row.Reference)).ToList();
        if (!header.AccountReduction.IsZero)
            settlements.Insert(0, new SalePaymentViewModel(words["account"], formatter.AmountPlain(header.AccountReduction),
                string.Empty));
        Settlements = settlements;

        var original = detail.Original;
        // With no Original in the detail the list is empty, which makes HasOriginal false.
        Original = original is null
            ? Array.Empty<DocumentSummaryRow>()
            : new DocumentSummaryRow[]
            {
                new(words["sale_total"], formatter.AmountPlain(original.SaleTotal), Primary: false),
                new(words["all_returned"], formatter.AmountPlain(original.Returned), Primary: false),
                new(words["remaining"], formatter.AmountPlain(original.StillReturnable), Primary: false)
            };

        // A serial is appended to the product text, so "Phone" with serial "X9" becomes "Phone ·
        // X9".
        ReplacementLines = [.. detail.ReplacementLines.Select(line => new SaleLineViewModel(
            line.Product + (line.Serial.Length > 0 ? " · " + line.Serial : string.Empty),
            PackQuantityText.Plain(formatter, line.Quantity, line.InPack),
            formatter.AmountPlain(line.UnitPrice),
            formatter.AmountPlain(line.Amount)))];

        // The net difference is the replacement total minus the return total: returned 500 and
        // replacement 800 give 300, and a cheaper replacement gives a negative figure.
        ExchangeFigures = header.Outcome == ReturnOutcomeKind.Exchange
            ? new DocumentSummaryRow[]
            {
                new(words["value"], formatter.AmountPlain(header.Total), Primary: false),
                new(words["replacement_value"], formatter.AmountPlain(header.ReplacementTotal), Primary: false),
                new(words["net_difference"], formatter.AmountPlain(header.ReplacementTotal - header.Total), Primary: false)
            }
            : Array.Empty<DocumentSummaryRow>();

        // Unknown location names read as the unknown label. The time here is not passed through
        // KeepTimeTogether, unlike the date cell.
        MovementFacts = [.. detail.Movements.Select(row =>
            $"{row.Product} · {Known(lookups.LocationName(row.LocationUid))} · {formatter.DateAndTime(row.OccurredAtUtc)}")];

        // The first staff entry whose key equals the UID supplies the name. No match gives the
        // unknown label.
        string EmployeeName(Guid uid) => lookups.Staff.FirstOrDefault(option => Equals(option.Key, uid))?.Title
            ?? words["unknown"];

        string Known(string name) => name.Length != 0 ? name : words["unknown"];

        IdentityCell Cell(string key, string value, bool emphasis = false) => new(words[key], value, emphasis);
    }

    public ReturnHistoryDetail Source { get; }
    public string Number { get; }
    public string Status { get; }
    public StatusTone StateTone { get; }
    /// <summary>
    /// Read straight from the header rather than derived from Status.
    /// </summary>
    public bool IsVoided => Source.Header.IsVoided;
    public string Outcome { get; }
    public StatusTone Tone { get; }
    public IReadOnlyList<IdentityCell> Cells { get; }

    /// <summary>The employee who approved the return, or the no-approval text.</summary>
    public string Approval { get; }
    public IReadOnlyList<ReturnHistoryLineViewModel> Lines { get; }
    public IReadOnlyList<DocumentSummaryRow> Summary { get; }
    public string Total { get; }
    public string Reason { get; }
    public string Note { get; }
    public bool HasNote => Note.Length > 0;

    public string OriginalNumber => Source.Header.SaleNumber;
    /// <summary>
    /// Needs both a sale reference and original figures to show the figures band.
    /// </summary>
    public bool HasOriginal => !Source.Header.WithoutInvoice && Original.Count > 0;
    /// <summary>A return that names no sale at all: an identity line says so instead of a figures
    /// band that could never fill.</summary>
    public bool IsWithoutReceipt => Source.Header.WithoutInvoice;
    /// <summary>
    /// True when a sale is named but no figures were loaded; for example WithoutInvoice false with
    /// Original null.
    /// </summary>
    public bool IsOriginalUnavailable => !HasOriginal && !IsWithoutReceipt;
    public IReadOnlyList<DocumentSummaryRow> Original { get; }
    public IReadOnlyList<SalePaymentViewModel> Settlements { get; }

    public bool IsExchange => Source.Header.Outcome == ReturnOutcomeKind.Exchange;
    public string ReplacementNumber => Source.Header.ReplacementSaleNumber;
    public IReadOnlyList<SaleLineViewModel> ReplacementLines { get; }
    public IReadOnlyList<DocumentSummaryRow> ExchangeFigures { get; }

    /// <summary>The stock footprint of the document, one plain line per movement: product, location
    /// and time.</summary>
    public IReadOnlyList<string> MovementFacts { get; }
    /// <summary>
    /// False when the detail carries no movements.
    /// </summary>
    public bool HasMovements => MovementFacts.Count > 0;
}
