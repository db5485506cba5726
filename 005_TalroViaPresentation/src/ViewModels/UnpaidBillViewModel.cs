using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>what printing an unpaid bill did, as a modal reports it - <see cref="UnpaidBillPrintOutcome"/> plus
/// the printer's name, which the localised line the modal writes dresses in</summary>
[EditionFeature(Feature.TalroVia)]
public readonly record struct UnpaidBillPrintResult(UnpaidBillPrintOutcome Outcome, string PrinterName = "");

/// <summary>the one-line quote of a held cart the unpaid-bill modal dresses over</summary>
[EditionFeature(Feature.TalroVia)]
public sealed record UnpaidBillSummary(string Customer, string Token, string Time, int Items, string Cashier,
    string Total);

/// <summary>one line of what the unpaid-bill modal's acts did, naming a problem for the tone</summary>
[EditionFeature(Feature.TalroVia)]
public sealed record UnpaidBillOutcomeLine(string Text, string Detail, bool IsProblem);

/// <summary>the unpaid-bill modal - print the bill again, send it over WhatsApp as a receipt or an invoice, or
/// return to the sale
/// <para>The ViewModel holds no sale state: printing, sharing and closing are the callbacks it is given, so the
/// modal only reports what its acts did and keeps the fields the two calls read - print through the action, send
/// through the share.</para></summary>
[EditionFeature(Feature.TalroVia)]
public sealed class UnpaidBillViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly UnpaidBillSummary summary;
    private readonly bool recalled;
    private readonly Func<Task<UnpaidBillPrintResult>> print;
    private readonly Func<UnpaidBillDocument, string, string, Task<CompletionDocumentResult>> share;
    private readonly Action close;
    private readonly bool hasNumberOnFile;
    private readonly List<(LineKind Kind, Func<string> Text, Func<string> Detail, bool Problem)> lines = [];
    private bool hasPrinter;
    private bool hasPrinted;
    private bool busy;
    private bool invalidNumber;

    public UnpaidBillViewModel(ILocaliser localiser, UnpaidBillSummary summary, string phone, string message,
        UnpaidBillPrintResult first, bool recalled, bool canShare, Func<Task<UnpaidBillPrintResult>> print,
        Func<UnpaidBillDocument, string, string, Task<CompletionDocumentResult>> share, Action close)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(phone);
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(print);
        ArgumentNullException.ThrowIfNull(share);
        ArgumentNullException.ThrowIfNull(close);
        this.localiser = localiser;
        this.summary = summary;
        this.recalled = recalled;
        this.print = print;
        this.share = share;
        this.close = close;
        CanShare = canShare;
        NumberText = phone;
        // This is decided once from the number passed in, so the on-file hint stays even after the
        // cashier edits or clears NumberText.
        hasNumberOnFile = phone.Length > 0;
        MessageText = message;
        // placeholders until Resolve
        Title = string.Empty;
        Detail = string.Empty;
        TotalText = summary.Total;
        PrintAgainLabel = string.Empty;
        PrintAgainNote = string.Empty;
        SendReceiptLabel = string.Empty;
        SendInvoiceLabel = string.Empty;
        DoneLabel = string.Empty;
        EscHint = string.Empty;
        TotalLabel = string.Empty;
        WhatsAppHeading = string.Empty;
        NumberHint = string.Empty;
        NumberPlaceholder = string.Empty;
        MessageLabel = string.Empty;
        NumberError = string.Empty;
        PrintKey = string.Empty;
        ReceiptKey = string.Empty;
        InvoiceKey = string.Empty;
        DoneKey = string.Empty;
        Outcomes = [];
        // The first result has to be recorded before Resolve, because Resolve reads hasPrinted for
        // the print label and builds Outcomes from the lines Record adds.
        Record(first);
        Resolve();
    }

    /// <summary>the modal's title</summary>
    public string Title { get; private set; }

    /// <summary>the hint that esc goes back to the sale</summary>
    public string EscHint { get; private set; }

    public string Customer => summary.Customer;

    public string Detail { get; private set; }

    /// <summary>the figure's own label</summary>
    public string TotalLabel { get; private set; }

    /// <summary>the unpaid amount</summary>
    public string TotalText { get; private set; }

    /// <summary>what printing and sending did since the modal opened</summary>
    public IReadOnlyList<UnpaidBillOutcomeLine> Outcomes { get; private set; }

    /// <summary>whether the cashier can send the bill over WhatsApp at all</summary>
    public bool CanShare { get; }

    /// <summary>the WhatsApp card's heading</summary>
    public string WhatsAppHeading { get; private set; }

    /// <summary>the number to send to - seeded from the number on file</summary>
    public string NumberText { get; set; }

    /// <summary>the explanation under the input, naming the customer whose number is on file</summary>
    public string NumberHint { get; private set; }

    /// <summary>the number input's placeholder</summary>
    public string NumberPlaceholder { get; private set; }

    /// <summary>why the last send was refused - empty unless the number was invalid</summary>
    public string NumberError { get; private set; }

    public bool HasNumberError => invalidNumber;

    /// <summary>the label of the editable message</summary>
    public string MessageLabel { get; private set; }

    /// <summary>the caption sent with the picture</summary>
    public string MessageText { get; set; }

    /// <summary>print's label - print again once something has been printed</summary>
    public string PrintAgainLabel { get; private set; }

    public string PrintAgainNote { get; private set; }

    public bool HasPrinter => hasPrinter;

    public bool CanPrint => hasPrinter && !busy;

    /// <summary>whether the no-printer note shows</summary>
    public bool PrintIsUnavailable => !hasPrinter;

    /// <summary>the two picture choices' labels - receipt and invoice</summary>
    public string SendReceiptLabel { get; private set; }

    public string SendInvoiceLabel { get; private set; }

    /// <summary>sending is open as long as nothing is under way</summary>
    public bool CanSend => !busy;

    /// <summary>the way out's label; the chords below are held apart from the labels</summary>
    public string DoneLabel { get; private set; }

    public string PrintKey { get; private set; }

    public string ReceiptKey { get; private set; }

    public string InvoiceKey { get; private set; }

    public string DoneKey { get; private set; }

    /// <summary>whether a send has gone through since the modal opened</summary>
    public bool HasActed { get; private set; }

    /// <summary>the single fact behind the two buttons' variants - when the cashier can send and has not, the send is the
    /// call and done is the way out; after a send, or with no sharing, done is back to being the call. The two are
    /// complementary: exactly one of them is ever the primary</summary>
    public bool SendIsPrimary => CanShare && !HasActed;

    public bool DoneIsPrimary => !SendIsPrimary;

    /// <summary>print the bill again through the given print; the button is held until done, since two presses would
    /// queue two prints, and a print that throws is reported as failed</summary>
    public async Task PrintAgainAsync()
    {
        if (!CanPrint)
        {
            return;
        }
        // Busy is set and published before the await so that CanPrint and CanSend both turn false
        // at once; one act in flight holds both print and send.
        busy = true;
        Refresh();
        UnpaidBillPrintResult result;
        try
        {
            result = await print().ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            result = new UnpaidBillPrintResult(UnpaidBillPrintOutcome.Failed);
        }
        finally
        {
            busy = false;
        }
        Record(result);
        Refresh();
    }

    /// <summary>send the receipt or the invoice over WhatsApp to the number typed; nothing is sent until the number
    /// is valid, the buttons are held until done, and a share that throws is reported as failed</summary>
    public async Task SendAsync(UnpaidBillDocument document)
    {
        if (!CanShare || busy)
        {
            return;
        }
        // The trimmed number is both validated and handed to the share, so the number reported in
        // the outcome line is the same one that was sent.
        var phone = NumberText.Trim();
        // Only the check's result matters here; the two built links are discarded.
        if (!SupportLink.TryWhatsAppUris(phone, out _, out _))
        {
            // nothing is sent before the number is valid, so the typed message survives for the next try
            invalidNumber = true;
            Refresh();
            return;
        }
        // The error clears only once a number passes, so it stays on screen through further edits
        // until the next attempt.
        invalidNumber = false;
        busy = true;
        Refresh();
        CompletionDocumentResult result;
        try
        {
            // The message is read at send time, so edits typed after a refused number go out with
            // the next try.
            result = await share(document, phone, MessageText).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A thrown share is reported like a share that returned a failure; the flags are all
            // false, so nothing suggests the picture reached the clipboard or the app.
            result = new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty, false, false, false);
        }
        finally
        {
            busy = false;
        }
        RecordSend(result, phone);
        Refresh();
    }

    /// <summary>the way out</summary>
    public void Close()
    {
        close();
    }

    /// <summary>what the default key does - sends the receipt when the till can share, and closes when it cannot</summary>
    public Task PerformDefaultAsync()
    {
        // With no sharing, the default key closes at once; otherwise it goes through SendAsync,
        // which returns early while an act is in flight.
        if (!CanShare)
        {
            Close();
            return Task.CompletedTask;
        }
        return SendAsync(UnpaidBillDocument.Receipt);
    }

    protected override void Resolve()
    {
        Title = localiser.Text(UnpaidBillStringKeys.ModalTitle);
        EscHint = localiser.Text(UnpaidBillStringKeys.ModalBackToSale);
        TotalLabel = localiser.Text(UnpaidBillStringKeys.ModalStillToPay);
        WhatsAppHeading = localiser.Text(UnpaidBillStringKeys.ModalWhatsApp);
        NumberPlaceholder = localiser.Text(UnpaidBillStringKeys.ModalNumberPlaceholder);
        NumberHint = hasNumberOnFile
            ? localiser.Text(UnpaidBillStringKeys.ModalNumberOnFile, new Dictionary<string, string>(StringComparer.Ordinal) { ["customer"] = summary.Customer })
            : string.Empty;
        // The error text is rebuilt from the flag on every Refresh, so it follows the current
        // language as well.
        NumberError = invalidNumber ? localiser.Text(PaymentStringKeys.CompletionShareInvalidNumber) : string.Empty;
        MessageLabel = localiser.Text(PaymentStringKeys.CompletionShareMessage);
        PrintAgainLabel = localiser.Text(hasPrinted ? UnpaidBillStringKeys.ModalPrintAgain : UnpaidBillStringKeys.ModalPrint);
        PrintAgainNote = localiser.Text(UnpaidBillStringKeys.ModalNoPrinter);
        SendReceiptLabel = localiser.Text(UnpaidBillStringKeys.ModalSendReceipt);
        SendInvoiceLabel = localiser.Text(UnpaidBillStringKeys.ModalSendInvoice);
        DoneLabel = localiser.Text(UnpaidBillStringKeys.ModalDone);
        PrintKey = SalesText.Chord(localiser, localiser.Keyboard.ChordFor(SalesCommand.PrintUnpaidBill));
        InvoiceKey = SalesText.Chord(localiser, localiser.Keyboard.ChordFor(SalesCommand.SendUnpaidBillJpg));
        // Receipt and done are bound to the fixed Enter and Escape keys, which match
        // PerformDefaultAsync and the esc hint, while print and invoice follow the keyboard's
        // configured chords.
        ReceiptKey = SalesText.Chord(localiser, ShortcutChord.Of(ShortcutKey.Enter));
        DoneKey = SalesText.Chord(localiser, ShortcutChord.Of(ShortcutKey.Escape));
        // Empty parts are dropped so no doubled separator shows; the item count is always present,
        // since it comes from the localiser, so Detail is never empty unless that text is.
        Detail = string.Join(" · ", new[] { summary.Token, summary.Time, localiser.Text(UnpaidBillStringKeys.ModalItems, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = summary.Items.ToString(System.Globalization.CultureInfo.CurrentCulture) }), summary.Cashier }.Where(part => part.Length > 0));
        var rows = new List<UnpaidBillOutcomeLine>();
        rows.AddRange(lines.Select(line => new UnpaidBillOutcomeLine(line.Text(), line.Detail(), line.Problem)));
        Outcomes = rows.AsReadOnly();
    }

    private void Add(LineKind kind, Func<string> text, Func<string> detail, bool problem)
    {
        // Removing earlier lines of the same kind keeps at most one print line and one send line;
        // a second print replaces the first report instead of stacking under it, and the line
        // moves to the end so the latest act is listed last.
        lines.RemoveAll(line => line.Kind == kind);
        lines.Add((kind, text, detail, problem));
    }

    /// <summary>what a print did, said per outcome through the phrases this localiser names - a bill not printed yet
    /// adds no line</summary>
    private void Record(UnpaidBillPrintResult result)
    {
        // Any outcome but NoPrinter counts as having a printer, so a failed print leaves the print
        // button open for a retry, while NoPrinter closes it and shows the note.
        hasPrinter = result.Outcome != UnpaidBillPrintOutcome.NoPrinter;
        // NotPrintedYet is the only outcome that leaves the label at plain print; a failure still
        // flips it to print again.
        if (result.Outcome != UnpaidBillPrintOutcome.NotPrintedYet)
        {
            hasPrinted = true;
        }
        switch (result.Outcome)
        {
            case UnpaidBillPrintOutcome.Printed:
                // Each line stores closures rather than text so that Resolve can say it again in a
                // new language; the captured result and phone are held for as long as the line
                // lasts.
                Add(LineKind.Print, () => localiser.Text(UnpaidBillStringKeys.ModalPrinted,
                        new Dictionary<string, string>(StringComparer.Ordinal) { ["printer"] = result.PrinterName }),
                    () => localiser.Text(recalled ? UnpaidBillStringKeys.ModalStaysHeld : UnpaidBillStringKeys.ModalCartKept), problem: false);
                break;
            case UnpaidBillPrintOutcome.NoPrinter:
                Add(LineKind.Print, () => localiser.Text(UnpaidBillStringKeys.ModalNotPrinted),
                    () => localiser.Text(CanShare ? UnpaidBillStringKeys.ModalNotPrintedCanSend : UnpaidBillStringKeys.ModalNotPrintedSetUp), problem: true);
                break;
            case UnpaidBillPrintOutcome.NotPrintedYet:
                break;
            default:
                Add(LineKind.Print, () => localiser.Text(UnpaidBillStringKeys.Failed), () => string.Empty, problem: true);
                break;
        }
    }

    /// <summary>what a share did, said per outcome</summary>
    private void RecordSend(CompletionDocumentResult result, string phone)
    {
        // Every outcome but Done is reported as the one generic failure, and leaves HasActed false
        // so send stays the primary button.
        if (result.Outcome != CompletionDocumentOutcome.Done)
        {
            Add(LineKind.Send, () => localiser.Text(PaymentStringKeys.CompletionOutcomeFailed), () => string.Empty, problem: true);
            return;
        }
        // HasActed never goes back to false, so after one good send, done stays the primary button
        // for the rest of the modal's life.
        HasActed = true;
        Add(LineKind.Send, () => WhatsAppOutcome(result, phone), () => string.Empty, problem: false);
    }

    private string WhatsAppOutcome(CompletionDocumentResult result, string phone)
    {
        var format = localiser.Text(PaymentStringKeys.CompletionFormatJpg);
        // The checks run in order: a pasted picture wins over the clipboard flag, and only when
        // the picture is neither pasted nor on the clipboard does the line point at the saved file
        // by TargetName.
        if (result.Pasted)
        {
            return localiser.Text(PaymentStringKeys.CompletionOutcomeWhatsAppAttached,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["format"] = format, ["phone"] = phone });
        }
        if (!result.OnClipboard)
        {
            return localiser.Text(PaymentStringKeys.CompletionOutcomeWhatsAppAttach,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["format"] = format, ["path"] = result.TargetName });
        }
        // With the picture on the clipboard, the wording depends only on whether the app opened:
        // paste it there, or open the app first.
        return localiser.Text(result.AppOpened ? PaymentStringKeys.CompletionOutcomeWhatsAppPaste : PaymentStringKeys.CompletionOutcomeWhatsAppOpenIt,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["format"] = format });
    }

    private enum LineKind { Print, Send }
}
