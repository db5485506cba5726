using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.PurchaseDocuments;

/// <summary>
/// Turns the three procurement papers into their printed (or sharable)
/// form — no infrastructure. Every heading, label and sentence of the paper
/// is said here; the renderer only draws what this builds, so the printed
/// paper and the visible paper cannot disagree.
/// </summary>
public sealed class PurchaseDocumentComposer
{
    /// <summary>
    /// How many ordered items a shared list names before saying how many the
    /// rest are.
    /// </summary>
    private const int ShareItemLimit = 5;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;

    /// <summary>
    /// Makes the composer with the shell's translator and the place's
    /// formatter.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="localiser"/> or <paramref name="formatter"/> is <see langword="null"/>.</exception>
    public PurchaseDocumentComposer(ILocaliser localiser, IValueFormatter formatter)
    {
        // Both are checked at construction so that no later method has to test them.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        this.localiser = localiser;
        this.formatter = formatter;
    }

    /// <summary>Builds the purchase order paper.</summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="order"/> is <see langword="null"/>.</exception>
    /// <exception cref="System.ArgumentException">The order has no number or no lines.</exception>
    public PurchaseSheet Order(PurchaseOrderPdfInput order)
    {
        ArgumentNullException.ThrowIfNull(order);
        RequireNumber(order.Number);
        // The exception names the whole order rather than its Lines property.
        RequireLines(order.Lines.Count, nameof(order));

        // The date is always the first fact; optional facts follow it.
        var facts = new List<PurchaseSheetField>
        {
            new(localiser.Text(PurchaseDocumentStringKeys.FactDate), formatter.BusinessDate(order.Date)),
        };

        // An order with no expected date prints no expected fact.
        DateOnly? expected = order.ExpectedOn;
        if (expected is { } expectedDate)
        {
            facts.Add(new(localiser.Text(PurchaseDocumentStringKeys.FactExpected), formatter.BusinessDate(expectedDate)));
        }

        var totals = new List<PurchaseSheetTotal>();
        // A missing discount or tax counts the same as a zero one. The null-forgiving reads of
        // Value below depend on these flags being true.
        var hasSavings = order.Discount is { IsZero: false };
        var hasTax = order.Tax is { IsZero: false };

        // The subtotal is only shown when something sits between it and the total. An order with
        // no discount and no tax prints the total alone.
        if (hasSavings || hasTax)
        {
            totals.Add(new(localiser.Text(PurchaseDocumentStringKeys.TotalSubtotal), formatter.Amount(order.Subtotal), false));
        }

        if (hasSavings)
        {
            totals.Add(new(localiser.Text(PurchaseDocumentStringKeys.TotalDiscount), formatter.Amount(order.Discount!.Value), false));
        }

        if (hasTax)
        {
            totals.Add(new(localiser.Text(PurchaseDocumentStringKeys.TotalTax), formatter.Amount(order.Tax!.Value), false));
        }

        // A line with no known cost cannot be in the sum without being
        // zero, so when some lines are unpriced the line says the straight
        // truth rather than adding the priced part and calling it a total.
        var anyUnpriced = order.UnpricedLines > 0;
        // When every line lacks a cost, no amount is printed at all; only the "price to quote"
        // wording appears. For example, with 3 lines of which 3 are unpriced, the total shows the
        // quote wording. With 1 of 3 unpriced, it shows order.Total under the "priced" label. A
        // count above Lines.Count is treated the same as all lines unpriced.
        var unpricedIsWholeGoodsValue = anyUnpriced && order.UnpricedLines >= order.Lines.Count;
        // The label itself changes when lines are unpriced, so a partial sum is never called the
        // whole total.
        totals.Add(new(localiser.Text(anyUnpriced ? PurchaseDocumentStringKeys.TotalOrderPriced : PurchaseDocumentStringKeys.TotalOrder),
            unpricedIsWholeGoodsValue
                ? localiser.Text(PurchaseDocumentStringKeys.ColumnPriceToQuote)
                : formatter.Amount(order.Total),
            true));

        var blocks = new List<PurchaseSheetBlock>();

        // The unpriced block uses a plural form keyed on the count, so 1 line and 3 lines read
        // correctly.
        if (anyUnpriced)
        {
            blocks.Add(new(
                localiser.Text(PurchaseDocumentStringKeys.BlockUnpriced),
                localiser.Plural(
                    PurchaseDocumentStringKeys.BlockUnpricedText,
                    order.UnpricedLines,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = formatter.Count(order.UnpricedLines),
                    })));
        }

        // Trimmed text that is left empty adds no block, so a note of spaces prints nothing.
        var note = order.SupplierNote.Trim();
        if (note.Length > 0)
        {
            blocks.Add(new(localiser.Text(PurchaseDocumentStringKeys.BlockNote), note));
        }

        var terms = order.Terms.Trim();
        if (terms.Length > 0)
        {
            blocks.Add(new(localiser.Text(PurchaseDocumentStringKeys.BlockTerms), terms));
        }

        var title = localiser.Text(PurchaseDocumentStringKeys.TitleOrder);

        // Only a draft carries a status, and it is drawn as a watermark. Non-drafts get an empty
        // status.
        return new PurchaseSheet
        {
            Title = title,
            Number = order.Number,
            Status = order.IsDraft ? localiser.Text(PurchaseDocumentStringKeys.StatusDraft) : string.Empty,
            StatusAsWatermark = order.IsDraft,
            ShopName = order.Business.Name,
            ShopDetails = ShopDetails(order.Business),
            Facts = facts,
            PartyHeading = localiser.Text(PurchaseDocumentStringKeys.PartySupplier),
            PartyName = order.Supplier.Name,
            PartyDetails = PartyDetails(order.Supplier),
            Table = LineTable(order.Lines),
            Totals = totals,
            Blocks = blocks,
            MadeLine = MadeLine(order.PreparedBy, order.PreparedAt, order.PrintedAt),
            Reference = Reference(title, order.Number, order.Business.Name),
            PageCaption = localiser.Text(PurchaseDocumentStringKeys.Page),
            FileStem = FileStem(order.Number, title),
        };
    }

    /// <summary>Builds the return to supplier note.</summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="note"/> is <see langword="null"/>.</exception>
    /// <exception cref="System.ArgumentException">The note has no number, no lines, or its two money amounts do not add up to its total.</exception>
    public PurchaseSheet ReturnNote(ReturnNotePdfInput note)
    {
        // The note is checked before any amount is read from it.
        ArgumentNullException.ThrowIfNull(note);
        RequireNumber(note.Number);
        RequireLines(note.Lines.Count, nameof(note));

        // The two money outcomes are what the paper states; a note whose
        // split does not add to its total says one sentence about a figure
        // nobody wrote down, so it is refused here rather than printed — it
        // is a programming mistake, not something a cashier types.
        var zero = Money.Zero(note.Total.Currency);
        // The comparisons use a zero in the total's own currency. A split of 70 owed plus 30 back
        // passes against a total of 100, while 70 plus 20 is refused. Either part may be zero, so
        // a pure credit or a pure refund is accepted.
        if (note.LowersWhatYouOwe < zero
            || note.MoneyBack < zero
            || note.LowersWhatYouOwe + note.MoneyBack != note.Total)
        {
            throw new ArgumentException("A return note's outcomes must be above zero and add up to its total.", nameof(note));
        }

        var facts = new List<PurchaseSheetField>
        {
            new(localiser.Text(PurchaseDocumentStringKeys.FactDate), formatter.BusinessDate(note.Date)),
        };

        // A return that refers to no earlier paper simply has no "against" fact.
        var against = note.Against.Trim();
        if (against.Length > 0)
        {
            facts.Add(new(localiser.Text(PurchaseDocumentStringKeys.FactAgainst), against));
        }

        var sentences = new List<string>();

        // Each outcome has its own sentence, but only one with money in it
        // is said: a note that lowers what is owed never tells the supplier
        // to pay out a return, and a pure refund never says the debt goes
        // down.
        if (!note.LowersWhatYouOwe.IsZero)
        {
            sentences.Add(Text(
                PurchaseDocumentStringKeys.ReturnLowersOwe,
                ("supplier", note.Supplier.Name),
                ("amount", formatter.Amount(note.LowersWhatYouOwe))));
        }

        if (!note.MoneyBack.IsZero)
        {
            sentences.Add(Text(
                PurchaseDocumentStringKeys.ReturnMoneyBack,
                ("supplier", note.Supplier.Name),
                ("amount", formatter.Amount(note.MoneyBack))));
        }

        var blocks = new List<PurchaseSheetBlock>();

        var reason = note.Reason.Trim();
        if (reason.Length > 0)
        {
            blocks.Add(new(localiser.Text(PurchaseDocumentStringKeys.BlockReason), reason));
        }

        var comment = note.Note.Trim();
        if (comment.Length > 0)
        {
            blocks.Add(new(localiser.Text(PurchaseDocumentStringKeys.BlockNotePlain), comment));
        }

        var title = localiser.Text(PurchaseDocumentStringKeys.TitleReturn);

        return new PurchaseSheet
        {
            Title = title,
            Number = note.Number,
            ShopName = note.Business.Name,
            ShopDetails = ShopDetails(note.Business),
            Facts = facts,
            PartyHeading = localiser.Text(PurchaseDocumentStringKeys.PartySupplier),
            PartyName = note.Supplier.Name,
            PartyDetails = PartyDetails(note.Supplier),
            Sentences = sentences,
            Table = LineTable(note.Lines),
            Totals = [new(
                localiser.Text(PurchaseDocumentStringKeys.TotalReturn),
                formatter.Amount(note.Total),
                true)],
            Blocks = blocks,
            Signatures = [
                localiser.Text(PurchaseDocumentStringKeys.SignatureShop),
                localiser.Text(PurchaseDocumentStringKeys.SignatureSupplier),
            ],
            MadeLine = MadeLine(note.PreparedBy, note.PreparedAt, note.PrintedAt),
            Reference = Reference(title, note.Number, note.Business.Name),
            PageCaption = localiser.Text(PurchaseDocumentStringKeys.Page),
            FileStem = FileStem(note.Number, title),
        };
    }

    /// <summary>Builds the supplier payment voucher.</summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="voucher"/> is <see langword="null"/>.</exception>
    /// <exception cref="System.ArgumentException">The voucher has no number or its amounts do not add up.</exception>
    public PurchaseSheet Voucher(PaymentVoucherPdfInput voucher)
    {
        // The number is required, but lines are not, because a voucher may clear no bills.
        ArgumentNullException.ThrowIfNull(voucher);
        RequireNumber(voucher.Number);

        // The money parts of a voucher are what the paper asserts as fact:
        // a voucher that pays 85 while its bills cover 100 would print two
        // figures nobody reconciled, so such a voucher is refused here
        // rather than given away on paper — it is a programming mistake,
        // not something a cashier types.
        var zero = Money.Zero(voucher.Amount.Currency);
        // A voucher with no advance counts it as zero. A payment of 100 can therefore be 60 of
        // cleared bills plus 40 advance, or 100 of bills alone. It can also be pure advance with
        // no bills at all.
        var advance = voucher.AdvanceKept ?? zero;
        var cleared = zero;
        foreach (var bill in voucher.Cleared)
        {
            // Each bill is checked on its own before it joins the sum. Otherwise a negative bill
            // could be offset by a larger one and still reach the right total.
            if (bill.Amount < zero)
            {
                throw new ArgumentException("A cleared bill's amount cannot be below zero.", nameof(voucher));
            }

            cleared += bill.Amount;
        }

        // A zero amount is refused even when bills and advance also sum to zero. A voucher must
        // always record money actually paid.
        if (voucher.Amount <= zero || advance < zero || cleared + advance != voucher.Amount)
        {
            throw new ArgumentException("A voucher's amount must be above zero and equal its cleared bills plus its advance.", nameof(voucher));
        }

        var facts = new List<PurchaseSheetField>
        {
            new(localiser.Text(PurchaseDocumentStringKeys.FactDate), formatter.BusinessDate(voucher.Date)),
        };

        // A blank reference leaves the fact out instead of printing an empty label.
        var reference = voucher.Reference.Trim();
        if (reference.Length > 0)
        {
            facts.Add(new(localiser.Text(PurchaseDocumentStringKeys.FactReference), reference));
        }

        // The amount and method are always shown; the source is optional.
        var figures = new List<PurchaseSheetField>
        {
            new(localiser.Text(PurchaseDocumentStringKeys.VoucherFigureAmount), formatter.Amount(voucher.Amount)),
            new(localiser.Text(PurchaseDocumentStringKeys.VoucherFigureMethod), voucher.Method),
        };

        // A blank source of payment is left out the same way.
        var paidFrom = voucher.PaidFrom.Trim();
        if (paidFrom.Length > 0)
        {
            figures.Add(new(localiser.Text(PurchaseDocumentStringKeys.VoucherFigureFrom), paidFrom));
        }

        var sentences = new List<string>();
        // The advance sentence appears only when part of the payment was not matched to bills.
        if (!advance.IsZero)
        {
            sentences.Add(Text(PurchaseDocumentStringKeys.VoucherAdvance, ("amount", formatter.Amount(advance))));
        }

        var blocks = new List<PurchaseSheetBlock>();

        var note = voucher.Note.Trim();
        if (note.Length > 0)
        {
            blocks.Add(new(localiser.Text(PurchaseDocumentStringKeys.BlockNotePlain), note));
        }

        var title = localiser.Text(PurchaseDocumentStringKeys.TitleVoucher);

        // With no cleared bills, both the table and its heading are left out, so a pure advance
        // voucher prints no empty table.
        return new PurchaseSheet
        {
            Title = title,
            Number = voucher.Number,
            ShopName = voucher.Business.Name,
            ShopDetails = ShopDetails(voucher.Business),
            Facts = facts,
            PartyHeading = localiser.Text(PurchaseDocumentStringKeys.PartySupplier),
            PartyName = voucher.Supplier.Name,
            PartyDetails = PartyDetails(voucher.Supplier),
            Figures = figures,
            Sentences = sentences,
            TableHeading = voucher.Cleared.Count > 0
                ? localiser.Text(PurchaseDocumentStringKeys.VoucherClearedHeading)
                : string.Empty,
            Table = voucher.Cleared.Count == 0 ? null : new PurchaseSheetTable(
                [
                    new PurchaseSheetColumn(localiser.Text(PurchaseDocumentStringKeys.ColumnBill), 0, false),
                    new PurchaseSheetColumn(localiser.Text(PurchaseDocumentStringKeys.ColumnCleared), 30, true),
                ],
                [.. voucher.Cleared.Select(bill => ClearedBillRow(bill))]),
            Blocks = blocks,
            // Money left the till and must be acknowledged by both hands.
            Signatures = [
                localiser.Text(PurchaseDocumentStringKeys.SignaturePaidBy),
                localiser.Text(PurchaseDocumentStringKeys.SignatureReceivedBy),
            ],
            MadeLine = MadeLine(voucher.PreparedBy, voucher.PreparedAt, voucher.PrintedAt),
            Reference = Reference(title, voucher.Number, voucher.Business.Name),
            PageCaption = localiser.Text(PurchaseDocumentStringKeys.Page),
            FileStem = FileStem(voucher.Number, title),
        };
    }

    /// <summary>
    /// Says the order as a message in the shop's language, by name rather
    /// than id, for the messenger: what is being asked for, in what
    /// quantity, for which place, and what it comes to. Honest about lines
    /// with no cost yet.
    /// </summary>
    /// <param name="order">The order being shared. Only what it carries is used, so the message is only what was typed.</param>
    /// <returns>The message's text.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="order"/> is <see langword="null"/>.</exception>
    public string OrderShareMessage(PurchaseOrderPdfInput order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // The separator is translated, since list punctuation differs between languages.
        var separator = localiser.Text(PurchaseDocumentStringKeys.ShareListSeparator);
        var list = new StringBuilder();
        // At most ShareItemLimit lines are named. With 8 lines, 5 are listed and the ShareMore
        // text reports the other 3. With 3 lines, all are listed and no "more" text follows.
        for (var index = 0; index < Math.Min(order.Lines.Count, ShareItemLimit); index++)
        {
            var line = order.Lines[index];

            if (index > 0)
            {
                list.Append(separator);
            }

            // The plain quantity form is used because the message is read as a sentence, not as a
            // table.
            list.Append(Text(
                PurchaseDocumentStringKeys.ShareItem,
                ("product", line.ProductName),
                ("quantity", formatter.QuantityPlain(line.Quantity))));
        }

        // This runs only when lines were cut off, so the "more" count is always at least 1.
        if (order.Lines.Count > ShareItemLimit)
        {
            list
                .Append(separator)
                .Append(Text(
                    PurchaseDocumentStringKeys.ShareMore,
                    ("count", formatter.Count(order.Lines.Count - ShareItemLimit))));
        }

        // Three outcomes, matching the printed total. With no unpriced lines, the plain amount is
        // shown. With every line unpriced, only the unquoted wording is used. Otherwise the amount
        // is shown with a plural note of how many lines are missing from it, e.g. 2 of 5 unpriced
        // gives the amount plus "2".
        var total = order.UnpricedLines <= 0
            ? formatter.Amount(order.Total)
            : order.UnpricedLines >= order.Lines.Count
                ? localiser.Text(PurchaseDocumentStringKeys.ShareTotalUnquoted)
                : localiser.Plural(
                    PurchaseDocumentStringKeys.ShareTotalPart,
                    order.UnpricedLines,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["amount"] = formatter.Amount(order.Total),
                        ["count"] = formatter.Count(order.UnpricedLines),
                    });

        // The expected date comes only from ExpectedOn, so the message template is chosen to
        // match. An order without a date never says a date.
        return order.ExpectedOn is { } expected
            ? Text(
                PurchaseDocumentStringKeys.ShareOrderExpected,
                ("number", order.Number),
                ("shop", order.Business.Name),
                ("items", list.ToString()),
                ("total", total),
                ("date", formatter.BusinessDate(expected)))
            : Text(
                PurchaseDocumentStringKeys.ShareOrder,
                ("number", order.Number),
                ("shop", order.Business.Name),
                ("items", list.ToString()),
                ("total", total));
    }

    private static void RequireNumber(string number)
    {
        // Whitespace alone counts as no number, because the number heads the paper and names the
        // file.
        if (string.IsNullOrWhiteSpace(number))
        {
            throw new ArgumentException(
                "A purchase document is printed with its number.",
                nameof(number));
        }
    }

    private static void RequireLines(int count, string parameter)
    {
        // The count comes from a list's Count, so zero is the only failing value.
        if (count == 0)
        {
            throw new ArgumentException("A purchase document with no lines is not printed.", parameter);
        }
    }

    /// <summary>Where the paper comes from: its detail lines, omitting what the business has not given.</summary>
    /// <returns>The shop's address, phone and sales tax number, omitting what has not been given.</returns>
    private List<string> ShopDetails(PurchaseDocumentBusiness business)
    {
        var lines = new List<string>();

        // Details appear address first for the shop. Each is trimmed and dropped when empty.
        var address = business.Address.Trim();
        if (address.Length > 0)
        {
            lines.Add(address);
        }

        var phone = business.Phone.Trim();
        if (phone.Length > 0)
        {
            // The phone sentence is shared with other printed papers rather than kept in this
            // document's keys.
            lines.Add(Text(PrintingStringKeys.Phone, ("phone", phone)));
        }

        // The tax number shows only when given, inside its own stored sentence.
        var ntn = business.TaxNumber.Trim();
        if (ntn.Length > 0)
        {
            lines.Add(Text(PurchaseDocumentStringKeys.Ntn, ("ntn", ntn)));
        }

        return lines;
    }

    /// <summary>Who the paper is about: phone, then address — a supplier that has none stated renders nothing under its name.</summary>
    /// <returns>The supplier's phone and address, omitting what has not been given.</returns>
    private List<string> PartyDetails(PurchaseDocumentParty party)
    {
        var lines = new List<string>();

        // For a supplier, the phone comes before the address, which is the reverse of the shop's
        // order.
        var phone = party.Phone.Trim();
        if (phone.Length > 0)
        {
            lines.Add(Text(PrintingStringKeys.Phone, ("phone", phone)));
        }

        var address = party.Address.Trim();
        if (address.Length > 0)
        {
            lines.Add(address);
        }

        return lines;
    }

    private PurchaseSheetTable LineTable(IReadOnlyList<PurchaseDocumentLine> lines)
    {
        // The four columns must stay in the same order as the four cells LineRow returns.
        return new PurchaseSheetTable(
            [
                new PurchaseSheetColumn(localiser.Text(PurchaseDocumentStringKeys.ColumnProduct), 0, false),
                new PurchaseSheetColumn(localiser.Text(PurchaseDocumentStringKeys.ColumnQuantity), 17, true),
                new PurchaseSheetColumn(localiser.Text(PurchaseDocumentStringKeys.ColumnUnitCost), 17, true),
                new PurchaseSheetColumn(localiser.Text(PurchaseDocumentStringKeys.ColumnTotal), 18, true),
            ],
            [.. lines.Select(line => LineRow(line))]);
    }

    /// <summary>One ordered or returned line; a cost not known yet is said as still to be quoted.</summary>
    private IReadOnlyList<string> LineRow(PurchaseDocumentLine line)
    {
        // A missing unit cost or line total prints the quote wording in its own cell. The other
        // cells of the row still print.
        return [
            line.ProductName,
            formatter.Quantity(line.Quantity),
            line.UnitCost is { } unitCost
                ? formatter.AmountPlain(unitCost)
                : localiser.Text(PurchaseDocumentStringKeys.ColumnPriceToQuote),
            line.LineTotal is { } lineTotal
                ? formatter.AmountPlain(lineTotal)
                : localiser.Text(PurchaseDocumentStringKeys.ColumnPriceToQuote),
        ];
    }

    /// <summary>Says who made the paper, when, and when it was printed.</summary>
    private string MadeLine(string name, DateTimeOffset madeAt, DateTimeOffset printedAt)
    {
        // Both times go through the same formatter, so the made and printed times read alike.
        return Text(
            PurchaseDocumentStringKeys.Made,
            ("name", name),
            ("when", formatter.DateAndTime(madeAt)),
            ("printed", formatter.DateAndTime(printedAt)));
    }

    /// <summary>The document properties' subject: what the paper is and whose, for whoever copies the file.</summary>
    private string Reference(string title, string number, string shop)
    {
        // The reference is built from the translated title, so it follows the shop's language.
        return Text(
            PurchaseDocumentStringKeys.Reference,
            ("title", title),
            ("number", number),
            ("shop", shop));
    }

    /// <summary>
    /// The file the paper saves as: its own number, or its title where there
    /// is no number. Characters an operating system refuses in a file name
    /// are replaced.
    /// </summary>
    /// <returns>The file's name, without its extension.</returns>
    private static string FileStem(string number, string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // The number is preferred whenever it has any non-blank character. Every character the
        // current platform refuses is swapped for '-', so "PO/12" becomes "PO-12" where '/' is
        // invalid. The set of refused characters differs between operating systems, so the same
        // number can save under different names.
        return new string((number.Trim().Length > 0 ? number.Trim() : title)
            .Select(character => invalid.Contains(character) ? '-' : character)
            .ToArray());
    }

    /// <summary>Says one stored sentence with its named values filled in; the arguments are name-and-value pairs.</summary>
    private string Text(ResourceKey key, params (string Name, string Value)[] arguments)
    {
        // ToDictionary throws if the same name is passed twice, so every placeholder name in one
        // call must be distinct. Names are matched case-sensitively.
        return localiser.Text(key, arguments.ToDictionary(
            pair => pair.Name,
            pair => pair.Value,
            StringComparer.Ordinal));
    }

    private IReadOnlyList<string> ClearedBillRow(PurchaseClearedBill bill)
    {
        // These two cells must match the two voucher columns in order.
        return [
            bill.DocumentNumber,
            formatter.AmountPlain(bill.Amount),
        ];
    }
}
