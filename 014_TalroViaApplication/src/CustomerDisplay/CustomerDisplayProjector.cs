using System.Globalization;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Devices;
using TalroVia.Core.Documents;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// Pure mappers from POS state to the operator-free <see cref="CustomerDisplayFrame"/>s. They do no IO, so they
/// are unit-testable without the device.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayProjector
{
    // A product with no saved tile colour falls back to a deterministic hash-of-name pick from this palette, so the
    // same product always gets the same colour. Order is part of that contract: reordering re-colours every product
    // that never chose one.
    private static readonly string[] TileColours = ["slate", "red", "amber", "lime", "cyan", "blue", "violet", "pink"];

    /// <summary>
    /// A running sale as the cart holds it: its lines with their per-line badges, the selected line marked as the
    /// most recent one, and the cart's own totals.
    /// </summary>
    /// <param name="showMrpSavings">When <see langword="false"/>, the frame carries no MRP savings: neither the
    /// per-line MRP saving nor the MRP discount, and the savings line falls back to the discounts alone.</param>
    public static CustomerDisplayFrame ProjectCart(ISalesCart cart, string businessName, string customerMobile = "", bool showMrpSavings = true)
    {
        ArgumentNullException.ThrowIfNull(cart);

        var totals = cart.Totals;
        var eachSaving = Money.Zero(totals.Currency);
        var lines = new List<CustomerDisplayLine>(cart.Lines.Count);
        var subtotal = eachSaving;
        // Set when any line prices its tax on top; stays clear for tax-inclusive lines and for lines without tax,
        // so the frame only reports tax as excluded when some line actually added it.
        var hasTaxExclusiveOrCustom = false;

        foreach (var entry in cart.Lines)
        {
            var lineDiscount = entry.Discount;
            var lineTax = entry.Tax;
            // For a tax-exclusive line the tax is taken back out of the line total, so both
            // amounts stay net of tax. Total 118 with tax 18 gives 100 after discount; with a
            // discount of -10 that is 110 before it.
            var lineAfterDiscount = entry.PriceIsTaxInclusive ? entry.LineTotal : entry.LineTotal - lineTax;
            // This assumes the discount is carried as a negative amount: subtracting it raises the
            // before-discount figure above the after-discount one.
            var lineBeforeDiscount = lineAfterDiscount - lineDiscount;

            // The subtotal adds the pre-discount amounts, so it may differ from the cart's own
            // totals once discounts apply.
            subtotal += lineBeforeDiscount;
            // Lines with zero tax never set this flag, whatever their pricing mode.
            hasTaxExclusiveOrCustom |= !entry.PriceIsTaxInclusive && !lineTax.IsZero;

            // Every badge fact is already on the cart line, so a display row cannot drift from the printed receipt.
            lines.Add(new CustomerDisplayLine(entry.ProductName, entry.Quantity, entry.UnitPrice, entry.LineTotal,
                entry.Quantity.Unit.DecimalPlaces > 0)
            {
                Discount = lineDiscount.IsZero ? null : lineDiscount,
                MrpSaving = showMrpSavings ? entry.MrpSaving : null,
                Tax = lineTax.IsZero ? null : lineTax,
                AmountBeforeDiscount = lineBeforeDiscount,
                AmountAfterDiscount = lineAfterDiscount,
                PackUnit = entry.Pack?.UnitCode ?? string.Empty,
                Initials = InitialsOf(entry.ProductName),
                TileColour = TileColourOf(entry.TileColour, entry.ProductName),
                SerialLast4 = LastCharacters(entry.SerialNo, 4),
                WarrantyMonths = entry.WarrantyMonths,
                Device = entry.Device,
                ImageHash = entry.ImageHash,
            });
        }

        // Clamped onto the cart: an out-of-range selection falls back to the last line.
        var selected = cart.SelectedLineIndex >= 0 && cart.SelectedLineIndex < lines.Count ? cart.SelectedLineIndex : lines.Count - 1;
        // Charges and round-off are merged into one adjustments figure. When they cancel, the
        // adjustments row is hidden.
        var adjustments = totals.Charges + totals.RoundOff;

        return new CustomerDisplayFrame
        {
            Kind = CustomerDisplayFrameKind.Cart,
            BusinessName = businessName,
            Lines = lines,
            MostRecentLineIndex = selected,
            Totals = totals,
            Subtotal = subtotal,
            Discounts = totals.Discounts.IsZero ? null : totals.Discounts,
            Tax = totals.Taxes.IsZero ? null : totals.Taxes,
            TaxIncluded = !hasTaxExclusiveOrCustom,
            Adjustments = adjustments.IsZero ? null : adjustments,
            Savings = SavingsOf(cart, totals, showMrpSavings),
            MrpDiscount = showMrpSavings ? MrpExtrasOf(cart, totals) : null,
            ItemCount = lines.Count,
            // The greeting: an anonymous cart clears it; otherwise first name only and the mobile's last three digits.
            CustomerFirstName = cart.CustomerUid == Guid.Empty ? string.Empty : FirstName(cart.CustomerDisplayName),
            CustomerMobileLast3 = cart.CustomerUid == Guid.Empty ? string.Empty : LastCharacters(DigitsOf(customerMobile), 3),
        };
    }

    /// <summary>
    /// The sum of every line's extra MRP saving, or <c>null</c> when no line carries one or the sum is not positive.
    /// </summary>
    private static Money? MrpExtrasOf(ISalesCart cart, DocumentTotals totals)
    {
        var discounts = Money.Zero(totals.Currency);
        var any = false;

        foreach (var line in cart.Lines)
        {
            if (line.MrpExtraSaving is { } extra)
            {
                discounts += extra;
                any = true;
            }
        }

        // Extras that net to zero or below are dropped, so the frame never shows a non-positive
        // MRP discount.
        if (!any || discounts.ScaledUnits <= 0)
            return null;

        return discounts;
    }

    /// <summary>
    /// The savings line: the negated discounts, combined through <see cref="MrpSavings.Total"/> with the lines'
    /// extra MRP savings when those are shown and present. <c>null</c> = nothing worth saying.
    /// </summary>
    private static Money? SavingsOf(ISalesCart cart, DocumentTotals totals, bool showMrpSavings)
    {
        // Discounts are negated here, so the savings line reads as a positive amount when the
        // discounts are negative.
        var discountsBadge = totals.Discounts.IsZero ? (Money?)null : -totals.Discounts;
        if (!showMrpSavings)
            return discountsBadge;

        var mrp = Money.Zero(totals.Currency);
        var any = false;

        foreach (var line in cart.Lines)
        {
            if (line.MrpExtraSaving is { } extra)
            {
                mrp += extra;
                any = true;
            }
        }

        if (!any)
            return discountsBadge;

        // The negated discounts and the summed MRP extras are combined. If that result is not
        // positive, only the discounts badge is kept.
        var mrpDiscount = MrpSavings.Total(discountsBadge ?? Money.Zero(totals.Currency), [mrp]);

        return mrpDiscount.ScaledUnits <= 0 ? discountsBadge : mrpDiscount;
    }

    /// <summary>
    /// The basket is empty: the idle frame with the caller's <paramref name="idleMessage"/> (empty when there is none).
    /// </summary>
    public static CustomerDisplayFrame ProjectIdle(string businessName, string idleMessage) => new()
    {
        Kind = CustomerDisplayFrameKind.Idle,
        BusinessName = businessName,
        IdleMessage = idleMessage ?? string.Empty,
    };

    /// <summary>
    /// The payment in progress: the remaining due, the lines settled so far, the current method's name and the
    /// cash received and change of the tender in progress.
    /// </summary>
    public static CustomerDisplayTender ProjectTender(PaymentSession session, Func<PaymentMethod, string> methodName)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(methodName);

        var currency = session.Totals.Currency;

        // A session with a trade-in shows nothing due and nothing paid.
        if (session.HasTradeIn)
        {
            return new CustomerDisplayTender(
                Money.Zero(currency),
                [],
                methodName(session.Method),
                null,
                null);
        }

        var tender = session.Current;
        var paid = new List<CustomerDisplayPaid>(session.SettledLines.Count);

        foreach (var line in session.SettledLines)
        {
            paid.Add(new CustomerDisplayPaid(line.MethodName, line.Amount));
        }

        return new CustomerDisplayTender(
            tender.RemainingDue,
            paid,
            methodName(session.Method),
            tender.Tendered.IsZero ? null : tender.Tendered,
            tender.ChangeGiven > Money.Zero(currency) ? tender.ChangeGiven : null);
    }

    /// <summary>
    /// The finished sale. With trade-ins, the frame shows no change and no paid lines, only the distinct tender names
    /// (the trade-in's first); otherwise it shows the change due and every payment.
    /// </summary>
    public static CustomerDisplayCompleted ProjectCompleted(FinalisedDocumentReceipt receipt, CustomerDisplayTradeIns? tradeIns = null, string tradeInTenderName = "")
    {
        ArgumentNullException.ThrowIfNull(receipt);

        // Passing trade-ins switches to the names-only frame even when the trade-in tender name is
        // empty; in that case the list holds only the payment names.
        if (tradeIns is not null)
        {
            var names = new List<string>(receipt.Payments.Count + 1);

            if (tradeInTenderName.Length > 0)
                names.Add(tradeInTenderName);

            foreach (var payment in receipt.Payments)
            {
                // Names are de-duplicated case-insensitively, so the first spelling met is the one
                // kept.
                if (!names.Contains(payment.DisplayName, StringComparer.OrdinalIgnoreCase))
                    names.Add(payment.DisplayName);
            }

            // The paid list is left empty here, and the change shown is zero whatever the
            // receipt's change due.
            return new CustomerDisplayCompleted(Money.Zero(receipt.Totals.Currency), [], receipt.BusinessNumber, receipt.IssuedAt)
            {
                PaidBy = string.Join(" · ", names),
            };
        }

        var paid = new List<CustomerDisplayPaid>(receipt.Payments.Count);

        foreach (var payment in receipt.Payments)
        {
            paid.Add(new CustomerDisplayPaid(payment.DisplayName, payment.Amount));
        }

        // A receipt with no change due shows zero in the sale's currency rather than null.
        return new CustomerDisplayCompleted(receipt.ChangeDue ?? Money.Zero(receipt.Totals.Currency), paid, receipt.BusinessNumber, receipt.IssuedAt);
    }

    /// <summary>
    /// A device being taken in: its display row, the last four digits of its first serial code, and its queue
    /// position <paramref name="ordinal"/> (at least <c>1</c>).
    /// </summary>
    public static CustomerDisplayTradeInTaking ProjectTradeInTaking(
        TradeInDisplayFacts facts,
        TalroVia.Domain.Inventory.DeviceCondition? condition,
        IReadOnlyList<TalroVia.Domain.Inventory.DeviceCode> codes,
        int ordinal = 1)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(codes);

        var serial = string.Empty;

        foreach (var code in codes)
        {
            if (code.Kind == TalroVia.Domain.Inventory.DeviceCodeKind.SerialNumber)
            {
                // Only the first serial-kind code is used. Non-digits are stripped before the last
                // four are taken, so "AB-12 345" gives "2345".
                serial = LastCharacters(DigitsOf(code.Code), 4);

                break;
            }
        }

        // An ordinal below one is raised to one, so the queue position shown starts at one.
        return new CustomerDisplayTradeInTaking(DeviceOf(facts, condition), serial, Math.Max(1, ordinal));
    }

    /// <summary>
    /// The trade-ins of the sale: their count and up to three device rows; <c>null</c> when there are none.
    /// </summary>
    public static CustomerDisplayTradeIns? ProjectTradeIns(IReadOnlyList<TradeInEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Lazy, so only the slots that exist are built.
        CustomerDisplayTradeInDevice DeviceAt(int index) => DeviceOf(
            entries[index].Display ?? new TradeInDisplayFacts(entries[index].ProductName, string.Empty, default(DeviceType), string.Empty, string.Empty),
            entries[index].Device.Condition);

        // Only the first three entries get device rows, but the count still reflects all of them.
        return entries.Count == 0 ? null : new CustomerDisplayTradeIns(entries.Count, DeviceAt(0), entries.Count > 1 ? DeviceAt(1) : null, entries.Count > 2 ? DeviceAt(2) : null);
    }

    private static CustomerDisplayTradeInDevice DeviceOf(TradeInDisplayFacts facts, TalroVia.Domain.Inventory.DeviceCondition? condition)
        => new(
            facts.Name,
            facts.Variant,
            facts.Variant.Length == 0 ? facts.Name : facts.Name + ", " + facts.Variant.Replace(" · ", ", ", StringComparison.Ordinal),
            facts.Type,
            condition,
            facts.ImageHash,
            TileColourOf(facts.TileColour, facts.Name));

    private static string DigitsOf(string text)
    {
        var value = text ?? string.Empty;
        var digits = new System.Text.StringBuilder(value.Length);

        foreach (var ch in value)
            if (ch is >= '0' and <= '9') digits.Append(ch);

        return digits.ToString();
    }

    private static string FirstName(string displayName)
    {
        var trimmed = (displayName ?? string.Empty).Trim();
        var space = trimmed.IndexOf(' ', StringComparison.Ordinal);

        // Only a plain space splits the name. A name with no space is returned whole, and a null
        // or blank name gives an empty string.
        return space < 0 ? trimmed : trimmed[..space];
    }

    private static string LastCharacters(string text, int count)
    {
        var trimmed = (text ?? string.Empty).Trim();

        // The text is trimmed before counting, and text shorter than the count is returned whole.
        return trimmed.Length <= count ? trimmed : trimmed[^count..];
    }

    /// <summary>
    /// Upper-case initials: the first letter or digit of each of the first two words, or the first two characters of
    /// a single word.
    /// </summary>
    private static string InitialsOf(string name)
    {
        var words = (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (words.Length == 0)
            return string.Empty;

        var initials = words.Length > 1
            ? FirstLetter(words[0]) + FirstLetter(words[1])
            : words[0].Length > 1 ? words[0][..2] : words[0];

        return initials.ToUpper(CultureInfo.InvariantCulture);
    }

    private static string FirstLetter(string word)
    {
        foreach (var ch in word)
        {
            if (char.IsLetterOrDigit(ch))
                return ch.ToString();
        }

        return string.Empty;
    }

    private static string TileColourOf(string chosen, string name)
    {
        // A chosen colour is kept only when it is one of the palette entries, compared exactly;
        // any other value, empty included, falls through to the name hash.
        if (Array.IndexOf(TileColours, chosen) >= 0)
            return chosen;

        var hash = 0;

        foreach (var ch in name ?? string.Empty)
        {
            // The multiply-by-31 hash is computed here rather than taken from string.GetHashCode,
            // which is randomised per process and would re-colour products on every restart.
            hash = unchecked(hash * 31 + ch);
        }

        // Masking the sign bit keeps the index non-negative even when the hash has overflowed.
        // Name "Tea Cup" always maps to the same slot of the eight colours.
        return TileColours[(hash & int.MaxValue) % TileColours.Length];
    }
}
