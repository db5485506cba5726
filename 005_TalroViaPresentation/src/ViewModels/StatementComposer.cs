using System.Globalization;
using System.Linq;
using System.Text;
using TalroVia.Application.Customers;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

#pragma warning disable CS1591 // presentation surface — rows, prints and messages a customer reads

/// <summary>
/// Words and figures for statements printed and sent by hand: the on-screen fortnight statement
/// and the fuller one covering what a running ledger cannot show. Both read what the ledger wrote — the
/// direction of an entry says whose side it moved, and the closing figure is written on each line, so
/// nobody does arithmetic here.
/// </summary>
[EditionFeature(Feature.CustomerStatements)]
public sealed class StatementComposer
{
    /// <summary>
    /// A day without its year, for a line inside a window whose own heading shows the year — where
    /// <see cref="ValueFormatter.BusinessDate"/>'s full form would say it again on every line (08).
    /// </summary>
    private const string ShortPattern = "d MMM";

    /// <summary>
    /// A day with its year, for the words that stand alone — a period caption, a share message — where
    /// "13 Mar" would leave the sentence to guess (08).
    /// </summary>
    private const string LongPattern = "d MMM yyyy";

    /// <summary>
    /// The part of a worded statement sentence that is the customer's own name, from which
    /// <see cref="SentenceRuns"/> takes the run the name is set in. A marker rather than real text, so each
    /// localised sentence may place its parts in its own order.
    /// </summary>
    private const char NameMark = '\uE001';

    /// <summary>
    /// The part of a worded statement sentence that is the closing figure — the one the statement is about.
    /// </summary>
    private const char AmountMark = '\uE002';

    /// <summary>
    /// The part of a worded statement sentence that is the period's last day.
    /// </summary>
    private const char DateMark = '\uE003';

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly BusinessDayCalendar calendar;
    private readonly ValueFormatter shortDays;
    private readonly ValueFormatter longDays;

    /// <summary>Creates a composer; everything it says flows through the localiser and formatter.</summary>
    public StatementComposer(ILocaliser localiser, IValueFormatter formatter, BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(calendar);

        this.localiser = localiser;
        this.formatter = formatter;
        this.calendar = calendar;
        shortDays = new ValueFormatter(formatter.Profile with { DatePattern = ShortPattern }, formatter.TimeZone, formatter.Calendar);
        longDays = new ValueFormatter(formatter.Profile with { DatePattern = LongPattern }, formatter.TimeZone, formatter.Calendar);
    }

    /// <summary>A day without its year — the form a line inside one window takes.</summary>
    public string ShortDay(DateOnly day) => shortDays.BusinessDate(day);

    /// <summary>A day with its year — the form a word that stands alone takes.</summary>
    public string LongDay(DateOnly day) => longDays.BusinessDate(day);

    /// <summary>The period with both of its days given in full, years included.</summary>
    public string Period(ReportRange range) =>
        Text(CustomerStatementsStringKeys.PeriodRange, ("from", LongDay(range.From)), ("to", LongDay(range.To)));

    /// <summary>The period as the badge pair the title shows as the worded statements use it.</summary>
    /// <remarks>
    /// Within one year the first day drops its year: "8 Oct – 22 Nov 2025". When the window crosses a New
    /// Year both days carry their year, as in <see cref="Period"/>, so a statement read months later never
    /// states a period without the year that makes it specific.
    /// </remarks>
    public string PeriodBadge(ReportRange range) =>
        range.From.Year == range.To.Year ? Text(CustomerStatementsStringKeys.PeriodRange, ("from", ShortDay(range.From)), ("to", LongDay(range.To))) : Period(range);

    /// <summary>Whose side a balance sits on, in the worded statement's terms.</summary>
    public static StatementDirection DirectionOf(LedgerBalance balance) => balance.Direction switch
    {
        BalanceDirection.CustomerOwes => StatementDirection.OwesYou,
        BalanceDirection.ShopOwes => StatementDirection.YouOwe,
        _ => StatementDirection.Settled,
    };

    /// <summary>The caption a figure wears; settled carries none.</summary>
    public string Caption(StatementDirection direction) => direction switch
    {
        StatementDirection.OwesYou => localiser.Text(CustomerStatementsStringKeys.DirectionOwesYou),
        StatementDirection.YouOwe => localiser.Text(CustomerStatementsStringKeys.DirectionYouOwe),
        _ => string.Empty,
    };

    /// <summary>An amount in the used currency.</summary>
    public string Money(Money amount) => formatter.Amount(amount);

    /// <summary>The balance as a sentence — the one the fuller statement repeats.</summary>
    public string BalanceText(LedgerBalance balance) => balance.Direction switch
    {
        BalanceDirection.CustomerOwes => Text(CustomerStatementsStringKeys.BalanceOwesYou, ("amount", Money(balance.Amount))),
        BalanceDirection.ShopOwes => Text(CustomerStatementsStringKeys.BalanceYouOwe, ("amount", Money(balance.Amount))),
        _ => localiser.Text(CustomerStatementsStringKeys.BalanceSettled),
    };

    /// <summary>
    /// The figures a customer reads off the statement: what the customer owed
    /// at the start, what went one way in the period, what came back, and what they owed when it ended.
    /// Opening and closing carry the direction of their balance; the period's movements carry none.
    /// </summary>
    public IReadOnlyList<StatementFigureCell> Cells(StatementFigures figures, ReportRange period)
    {
        var opening = DirectionOf(figures.Opening);
        var closing = DirectionOf(figures.Closing);

        return
        [
            new StatementFigureCell(
                StatementFigureRole.Opening,
                Text(opening == StatementDirection.YouOwe ? CustomerStatementsStringKeys.FigureOpeningOwe : CustomerStatementsStringKeys.FigureOpeningOwed, ("date", ShortDay(period.From))),
                Money(figures.Opening.Amount),
                string.Empty,
                opening),
            new StatementFigureCell(
                StatementFigureRole.Gave,
                localiser.Text(CustomerStatementsStringKeys.FigureGave),
                Money(figures.Gave),
                string.Empty,
                StatementDirection.Settled),
            new StatementFigureCell(
                StatementFigureRole.Got,
                localiser.Text(CustomerStatementsStringKeys.FigureGot),
                Money(figures.Got),
                string.Empty,
                StatementDirection.Settled),
            new StatementFigureCell(
                StatementFigureRole.Closing,
                Text(CustomerStatementsStringKeys.FigureClosing, ("date", ShortDay(period.To))),
                Money(figures.Closing.Amount),
                Caption(closing),
                closing),
        ];
    }

    /// <summary>
    /// The sentence the worded statements close with — "Their balance in your khata is 6,730, as on
    /// 1 Nov" and its other language forms: the direction is the balance's own, the customer's
    /// name, the amount and the period's last day each come as a run of their own carrying the closing
    /// balance's direction, and the plain text between them carries none.
    /// </summary>
    public IReadOnlyList<StatementSentenceRun> SentenceRuns(string name, LedgerBalance closing, ReportRange period)
    {
        var key = closing.Direction switch
        {
            BalanceDirection.CustomerOwes => CustomerStatementsStringKeys.SentenceOwesYou,
            BalanceDirection.ShopOwes => CustomerStatementsStringKeys.SentenceYouOwe,
            _ => CustomerStatementsStringKeys.SentenceSettled,
        };

        // Every language whose pattern names all three marks; its own order does the rest.
        var sentence = Text(key, ("name", NameMark.ToString()), ("amount", AmountMark.ToString()), ("date", DateMark.ToString()));

        var runs = new List<StatementSentenceRun>();
        var plain = new StringBuilder();
        foreach (var character in sentence)
        {
            // A character that is not one of the three marks falls to null and is kept as plain
            // text; a mark the pattern leaves out simply yields no run, and a mark written twice
            // yields two runs.
            var slot = character switch { NameMark => StatementRunKind.Name, AmountMark => StatementRunKind.Amount, DateMark => (StatementRunKind?)StatementRunKind.Date, _ => null };
            if (slot is null)
            {
                plain.Append(character);
                continue;
            }

            // Plain text is flushed only when it holds something, so two marks side by side, or a
            // mark at the start, produce no empty plain run.
            if (plain.Length > 0)
            {
                runs.Add(new StatementSentenceRun(plain.ToString(), StatementRunKind.Plain, StatementDirection.Settled));
                plain.Clear();
            }

            // Every filled run takes the closing balance's direction, while plain runs always stay
            // Settled, so only the name, amount and date are coloured by whose side the balance is
            // on.
            runs.Add(new StatementSentenceRun(
                slot.Value switch { StatementRunKind.Name => name, StatementRunKind.Amount => Money(closing.Amount), _ => LongDay(period.To) },
                slot.Value,
                DirectionOf(closing)));
        }

        // Text after the last mark is still pending here; without this flush a sentence ending in
        // words rather than a mark would lose its tail.
        if (plain.Length > 0)
        {
            runs.Add(new StatementSentenceRun(plain.ToString(), StatementRunKind.Plain, StatementDirection.Settled));
        }

        return runs;
    }

    /// <summary>
    /// What one ledger entry is, in words, with its document number and description beside it.
    /// Every entry type is spelled out rather than falling to a catch-all: an unknown type is refused
    /// rather than guessed at.
    /// </summary>
    public (string What, string Details) Describe(PartyLedgerEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var key = entry.EntryType switch
        {
            LedgerEntryType.OpeningBalance => CustomerStatementsStringKeys.EntryOpeningBalance,
            LedgerEntryType.CreditSale => CustomerStatementsStringKeys.EntryCreditSale,
            LedgerEntryType.PaymentReceived => CustomerStatementsStringKeys.EntryPayment,
            LedgerEntryType.Return => CustomerStatementsStringKeys.EntryReturn,
            LedgerEntryType.Refund => CustomerStatementsStringKeys.EntryRefund,
            LedgerEntryType.CreditNote => CustomerStatementsStringKeys.EntryCreditNote,
            LedgerEntryType.DebitNote => CustomerStatementsStringKeys.EntryDebitNote,
            LedgerEntryType.LateDiscount => CustomerStatementsStringKeys.EntryLateDiscount,
            LedgerEntryType.WriteOff => CustomerStatementsStringKeys.EntryWriteOff,
            LedgerEntryType.ManualAdjustment => CustomerStatementsStringKeys.EntryAdjustment,
            _ => throw new ArgumentOutOfRangeException(nameof(entry), entry.EntryType, "Every ledger entry type needs a word on a statement."),
        };

        // Empty or blank parts are dropped before joining, so an entry with no document number
        // reads as its description alone, with no leading separator; both empty gives an empty
        // string. A description that repeats the number (a credit sale's) is shown once.
        var detail = string.Join(" · ", new[] { entry.DocumentNumber.Trim(), entry.Description.Trim() }.Where(part => part.Length > 0).Distinct());
        return (localiser.Text(key), detail);
    }

    /// <summary>
    /// The body of the statement laid out over the period, opening balance first from the ledger's own
    /// <c>Khata.Opening</c>, then every ledger line with the balance it left, and the lines that moved no
    /// balance merged in by time.
    /// </summary>
    /// <remarks>
    /// The opening row is added even when the period holds no entry at all, so the printed opening and
    /// closing figures still reconcile.
    /// </remarks>
    public IReadOnlyList<StatementRow> Rows(Khata khata, ReportRange period, bool forPaper)
    {
        // The opening row is dated on the period's first day and carries khata.Opening as its
        // balance, with no Debit or Credit cell, so it only states where the running balance
        // starts.
        var rows = new List<StatementRow>
        {
            RowOf(
                ShortDay(period.From),
                forPaper ? localiser.Text(CustomerStatementsStringKeys.PaperOpeningRow) : localiser.Text(CustomerStatementsStringKeys.OpeningRow),
                string.Empty,
                string.Empty,
                string.Empty,
                khata.Opening,
                forPaper,
                isOpening: true),
        };

        // next indexes the memo list across the whole loop; it only moves forward, so each memo is
        // emitted exactly once.
        var others = khata.Others;
        var next = 0;
        foreach (var line in khata.Rows)
        {
            // Both lists are already in time order, so this is a two-pointer merge: a memo goes before an
            // entry only when it happened strictly earlier, so entries stay first when the two meet.
            while (next < others.Count && others[next].OccurredAtUtc < line.Entry.OccurredAtUtc)
            {
                // The comparison is strict, so a memo with the same instant as an entry waits and
                // is placed after it.
                rows.Add(InfoRowOf(others[next++], forPaper));
            }

            // Describe throws for an entry type it has no word for, so an unknown type stops the
            // whole statement rather than printing a blank row.
            var (what, details) = Describe(line.Entry);
            rows.Add(RowOf(
                forPaper ? ShortDay(calendar.DayOf(line.Entry.OccurredAtUtc)) : shortDays.DateAndTime(line.Entry.OccurredAtUtc),
                what,
                details,
                Amounted(line.Entry.Debit),
                Amounted(line.Entry.Credit),
                line.BalanceAfter,
                forPaper,
                isOpening: false,
                at: line.Entry.OccurredAtUtc));
        }

        // Memos later than the last entry, or every memo when the period has no entry, are
        // appended here in their own order.
        while (next < others.Count)
        {
            rows.Add(InfoRowOf(others[next++], forPaper));
        }

        return rows;
    }

    /// <summary>
    /// What a line that moved no balance reads as, in a statement's own words: what was paid at a sale,
    /// a return's refund, or a purchase recorded. A voided or corrected line says so, and the
    /// details carry the document number, the line's own reason, its amount and what was paid. On screen a
    /// purchase also notes that it belongs to the supplier side.
    /// </summary>
    public (string What, string Details) DescribeOther(KhataMemo memo, bool forPaper)
    {
        ArgumentNullException.ThrowIfNull(memo);

        var key = memo.Kind switch
        {
            KhataMemoKind.SalePaid => CustomerStatementsStringKeys.OtherSalePaid,
            KhataMemoKind.ReturnRefunded => CustomerStatementsStringKeys.OtherReturnRefunded,
            KhataMemoKind.BoughtFromCustomer => forPaper ? CustomerStatementsStringKeys.PaperOtherBought : CustomerStatementsStringKeys.OtherBought,
            _ => throw new ArgumentOutOfRangeException(nameof(memo), memo.Kind, "Every kind of line that moves no balance needs a word on a statement."),
        };

        var what = localiser.Text(key);
        // Any state other than Standing is worded as Voided or else Corrected; a state beyond these
        // two would read as Corrected.
        if (memo.State != KhataMemoState.Standing)
        {
            what = Text(
                CustomerStatementsStringKeys.OtherWithState,
                ("what", what),
                ("state", localiser.Text(memo.State == KhataMemoState.Voided ? CustomerStatementsStringKeys.OtherStateVoided : CustomerStatementsStringKeys.OtherStateCorrected)));
        }

        // The document number is added even when blank; the final Where drops it then, so empty
        // parts never leave a doubled separator.
        var details = new List<string> { memo.DocumentNumber.Trim() };
        var reason = memo.Detail.Trim();
        if (reason.Length > 0)
        {
            details.Add(reason);
        }

        details.Add(Money(memo.Amount));

        if (memo.Paid is { } paid)
        {
            details.Add(Text(CustomerStatementsStringKeys.OtherDetailPaid, ("amount", Money(paid))));
        }

        // The supplier-side note is only for the screen; the paper copy uses its own wording key
        // for a purchase instead.
        if (memo.Kind == KhataMemoKind.BoughtFromCustomer && !forPaper)
        {
            details.Add(localiser.Text(CustomerStatementsStringKeys.OtherDetailSupplierSide));
        }

        return (what, string.Join(" · ", details.Where(part => part.Length > 0)));
    }

    /// <summary>
    /// A line that moved no balance, ready to sit among the statement's rows: its Debit and Credit cells
    /// stay empty and only its description carries its figures.
    /// </summary>
    private StatementRow InfoRowOf(KhataMemo memo, bool forPaper)
    {
        var (what, details) = DescribeOther(memo, forPaper);
        // The balance cell holds a fixed localised text rather than a figure, and the direction is
        // Settled with no caption, because a memo moved no balance.
        return new StatementRow(
            forPaper ? ShortDay(calendar.DayOf(memo.OccurredAtUtc)) : shortDays.DateAndTime(memo.OccurredAtUtc),
            what,
            details,
            string.Empty,
            string.Empty,
            localiser.Text(CustomerStatementsStringKeys.OtherBalance),
            StatementDirection.Settled,
            string.Empty,
            IsOpening: false,
            At: memo.OccurredAtUtc,
            IsInfo: true);
    }

    /// <summary>
    /// A statement for the paper copy the customer takes away: the shop on top (logo and band passed
    /// through), who the customer is beneath it, the balance as a written sentence, and every line that
    /// moved it.
    /// </summary>
    /// <remarks>
    /// Every word passes the one localiser, so every language reaches the paper copy — the
    /// figures themselves already flow through the formatter's own profile.
    /// </remarks>
    public StatementDocument Document(
        StatementCustomer customer,
        ReportRange period,
        Khata khata,
        StatementFigures figures,
        StatementShop shop,
        DateTimeOffset printedAt)
    {
        // Customer and shop are dereferenced below; khata and figures are not checked here.
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(shop);

        // The printing time is shown in the shop's own local time.
        var localPrintedAt = formatter.TimeZone.ToBusinessLocal(printedAt);

        var periodText = Period(period);

        var details = new List<string>();
        var phone = customer.Phone.Trim();
        if (phone.Length > 0)
        {
            details.Add(Text(PrintingStringKeys.Phone, ("phone", phone)));
        }

        var address = customer.Address.Trim();
        if (address.Length > 0)
        {
            details.Add(address);
        }

        return new StatementDocument
        {
            CustomerUid = customer.Uid,
            Band = shop.Band,
            Title = localiser.Text(CustomerStatementsStringKeys.PaperTitle),
            Period = periodText,
            Printed = Text(
                CustomerStatementsStringKeys.PaperPrinted,
                ("date", longDays.DateOf(printedAt)),
                ("time", formatter.LocalTime(localPrintedAt))),
            ShopName = shop.Name,
            ShopDetails = shop.Details,
            Logo = shop.Logo,
            CustomerHeading = localiser.Text(CustomerStatementsStringKeys.PaperCustomer),
            CustomerName = customer.Name,
            CustomerDetails = details,

            // Each opening and closing figure carries its own caption with the number, so its side is read
            // with it.
            Figures =
            [
                new InvoiceField(Text(CustomerStatementsStringKeys.PaperFigureOpening, ("date", LongDay(period.From))), PaperValue(figures.Opening)),
                new InvoiceField(localiser.Text(CustomerStatementsStringKeys.PaperFigureGave), Money(figures.Gave)),
                new InvoiceField(localiser.Text(CustomerStatementsStringKeys.PaperFigureGot), Money(figures.Got)),
                new InvoiceField(Text(CustomerStatementsStringKeys.PaperFigureClosing, ("date", LongDay(period.To))), PaperValue(figures.Closing)),
            ],

            Sentence = PaperSentence(
                customer.Name,
                shop.Name,
                figures.Closing,
                period),
            Columns = new StatementColumns(
                localiser.Text(CustomerStatementsStringKeys.ColumnDate),
                localiser.Text(CustomerStatementsStringKeys.ColumnWhat),
                localiser.Text(CustomerStatementsStringKeys.ColumnDetails),
                localiser.Text(CustomerStatementsStringKeys.PaperColumnGave),
                localiser.Text(CustomerStatementsStringKeys.PaperColumnGot),
                localiser.Text(CustomerStatementsStringKeys.ColumnBalance)),
            Rows = Rows(khata, period, forPaper: true),
            Footer = khata.Others.Count > 0
                ? Text(CustomerStatementsStringKeys.OtherJoin, ("first", localiser.Text(CustomerStatementsStringKeys.PaperFooter)), ("second", localiser.Text(CustomerStatementsStringKeys.OtherNote)))
                : localiser.Text(CustomerStatementsStringKeys.PaperFooter),
            Reference = Text(CustomerStatementsStringKeys.PaperReference, ("customer", customer.Name), ("period", periodText)),
            PageCaption = localiser.Text(CustomerStatementsStringKeys.PaperPage),
            FileStem = FileStem(customer.Name, period),
        };
    }

    /// <summary>
    /// The note that travels with the statement: named for the shop so the customer knows who sent
    /// it, naming the period the statement itself is headed under so no old statement answers for a new
    /// month, and leaving every figure on the image.
    /// </summary>
    public string ShareMessage(StatementDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Text(CustomerStatementsStringKeys.ShareMessage, ("shop", document.ShopName), ("period", document.Period));
    }

    private string PaperSentence(string customer, string shop, LedgerBalance closing, ReportRange period)
    {
        // Paper wording names both the customer and the shop, since the paper copy is read by the
        // customer rather than the shop.
        var key = closing.Direction switch
        {
            BalanceDirection.CustomerOwes => CustomerStatementsStringKeys.PaperSentenceCustomerOwes,
            BalanceDirection.ShopOwes => CustomerStatementsStringKeys.PaperSentenceShopOwes,
            _ => CustomerStatementsStringKeys.PaperSentenceSettled,
        };

        return Text(key, ("customer", customer), ("shop", shop), ("amount", Money(closing.Amount)), ("date", LongDay(period.To)));
    }

    /// <summary>
    /// A figure on the paper copy worded for whoever holds the paper: both caption and number together,
    /// so the number never stands without the side it belongs to.
    /// </summary>
    private string PaperValue(LedgerBalance balance) => balance.Direction switch
    {
        BalanceDirection.CustomerOwes => Text(CustomerStatementsStringKeys.PaperValueToPay, ("amount", Money(balance.Amount))),
        BalanceDirection.ShopOwes => Text(CustomerStatementsStringKeys.PaperValueInCredit, ("amount", Money(balance.Amount))),
        _ => Money(balance.Amount),
    };

    private StatementRow RowOf(
        string date,
        string what,
        string details,
        string gave,
        string got,
        LedgerBalance balance,
        bool forPaper,
        bool isOpening,
        DateTimeOffset? at = null)
    {
        // Captions are chosen per row from that row's balance, so each line's side follows the
        // balance it left, not the closing one.
        var direction = DirectionOf(balance);
        var caption = direction switch
        {
            StatementDirection.OwesYou => localiser.Text(forPaper ? CustomerStatementsStringKeys.PaperDirectionToPay : CustomerStatementsStringKeys.DirectionOwesYou),
            StatementDirection.YouOwe => localiser.Text(forPaper ? CustomerStatementsStringKeys.PaperDirectionInCredit : CustomerStatementsStringKeys.DirectionYouOwe),
            _ => string.Empty,
        };

        // AmountPlain is used for row cells, while figures and sentences use Amount; at is null
        // only for the opening row, which carries no instant of its own.
        return new StatementRow(date, what, details, gave, got, formatter.AmountPlain(balance.Amount), direction, caption, isOpening, at);
    }

    /// <summary>A movement's amount, or nothing when the line only told the account's other side about it.</summary>
    private string Amounted(Money amount) => amount.ScaledUnits == 0 ? string.Empty : formatter.AmountPlain(amount);

    /// <summary>
    /// The file the share sheet and the printer are offered under — the statement's title, the customer
    /// and the period, with every character a file name cannot hold swapped out.
    /// </summary>
    private string FileStem(string customerName, ReportRange period)
    {
        var title = localiser.Text(CustomerStatementsStringKeys.PaperTitle);
        // The window uses invariant culture and ISO days so the file name is the same in every
        // language and sorts by date, e.g. "2025-10-08 to 2025-11-22".
        var window = string.Create(
            CultureInfo.InvariantCulture,
            $"{period.From:yyyy-MM-dd} to {period.To:yyyy-MM-dd}");
        var invalid = Path.GetInvalidFileNameChars();

        // Each character the platform forbids in a file name becomes '-', so a name holding "/"
        // still gives one file rather than a path; the localised title passes through the same
        // replacement.
        return string.Concat(string.Concat([title, " - ", customerName.Trim(), " - ", window]).Select(character =>
            invalid.Contains(character) ? '-' : character));
    }

    private string Text(ResourceKey key, params (string Name, string Value)[] arguments)
    {
        // Argument names are compared ordinally; a repeated name would make ToDictionary throw, so
        // each call must pass each name once.
        var values = arguments.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
        return localiser.Text(key, values);
    }
}
