namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys under <c>storecredit.*</c> - the expiry period's values, the void reason
/// screen, the issue screen's credit block (three dimensions with every
/// calendar control). Every string carries a client-language FIGMA STUB
/// Coverage wrapper until the design frames resolve the assigned static ids.
/// </summary>
public static class StoreCreditStringKeys
{
    /// <summary>Maps a credit's expiry kind to the register key naming it.</summary>
    public static ResourceKey ExpiryName(TalroVia.Application.Customers.StoreCreditExpiryKind kind)
    {
        // Each named period maps to its own key; any other value, including a kind added later
        // without an arm here, falls to the "no expiry" key rather than throwing, so a new kind
        // shows as no expiry until it is given an arm.
        return kind switch
        {
            TalroVia.Application.Customers.StoreCreditExpiryKind.OneWeek => ExpiryOneWeek,
            TalroVia.Application.Customers.StoreCreditExpiryKind.TwoWeeks => ExpiryTwoWeeks,
            TalroVia.Application.Customers.StoreCreditExpiryKind.OneMonth => ExpiryOneMonth,
            TalroVia.Application.Customers.StoreCreditExpiryKind.ThreeMonths => ExpiryThreeMonths,
            TalroVia.Application.Customers.StoreCreditExpiryKind.SixMonths => ExpirySixMonths,
            TalroVia.Application.Customers.StoreCreditExpiryKind.OneYear => ExpiryOneYear,
            TalroVia.Application.Customers.StoreCreditExpiryKind.OnDate => ExpiryOnDate,
            _ => ExpiryNone,
        };
    }
    /// <summary>The expiry pick list's "no expiry" choice.</summary>
    public static readonly ResourceKey ExpiryNone = ResourceKey.For("storecredit.expiry.none");
    /// <summary>"One week".</summary>
    public static readonly ResourceKey ExpiryOneWeek = ResourceKey.For("storecredit.expiry.1w");
    /// <summary>"Two weeks".</summary>
    public static readonly ResourceKey ExpiryTwoWeeks = ResourceKey.For("storecredit.expiry.2w");
    /// <summary>"One month".</summary>
    public static readonly ResourceKey ExpiryOneMonth = ResourceKey.For("storecredit.expiry.1m");
    /// <summary>"Three months".</summary>
    public static readonly ResourceKey ExpiryThreeMonths = ResourceKey.For("storecredit.expiry.3m");
    /// <summary>"Six months".</summary>
    public static readonly ResourceKey ExpirySixMonths = ResourceKey.For("storecredit.expiry.6m");
    /// <summary>"One year".</summary>
    public static readonly ResourceKey ExpiryOneYear = ResourceKey.For("storecredit.expiry.1y");
    /// <summary>"On a specific date".</summary>
    public static readonly ResourceKey ExpiryOnDate = ResourceKey.For("storecredit.expiry.date");

    /// <summary>The void decision secretion notice: the issuance stays; the
    /// pinned specification has no void action.</summary>
    public static readonly ResourceKey VoidNeedsProfessional = ResourceKey.For("storecredit.void.needs_professional");

    /// <summary>The expiry year card's preset row label (PRESETS).</summary>
    public static readonly ResourceKey IssueExpiryLabel = ResourceKey.For("storecredit.issue.expiry");
    /// <summary>The specific-date option's label (SPECIFIC).</summary>
    public static readonly ResourceKey IssueDateLabel = ResourceKey.For("storecredit.issue.date");
    /// <summary>The date box's calendar affordance label (CALENDAR).</summary>
    public static readonly ResourceKey IssueCalendarLabel = ResourceKey.For("storecredit.issue.calendar");
    /// <summary>The panel's status line when a date is chosen - names the CHOSEN date,
    /// never today + period.</summary>
    public static readonly ResourceKey IssueSummaryUntil = ResourceKey.For("storecredit.issue.summary_until");
    /// <summary>The panel's status line with no expiry date.</summary>
    public static readonly ResourceKey IssueSummaryNone = ResourceKey.For("storecredit.issue.summary_none");

    /// <summary>A spendable credit without a phone has its readings already
    /// (SPENDABLE_CREDIT_WITHOUT_PHONE): the open is
    /// REFUSED at the screen, the pinned reading secreted, nothing fabricated. The
    /// credit's figure names the outray case and stays informative.</summary>
    public static readonly ResourceKey RowNeedsPhone = ResourceKey.For("storecredit.row.needs_phone");
    /// <summary>
    /// The refusal shown when a credit cannot be opened for lack of a phone number; a sibling of
    /// RowNeedsPhone, which marks the row, while this key is the refusal itself.
    /// </summary>
    public static readonly ResourceKey RefusedNeedsPhone = ResourceKey.For("storecredit.refused.needs_phone");
    /// <summary>
    /// The refusal shown when store credit is not offered; like the other refusal keys it is looked
    /// up by this exact string in every catalogue.
    /// </summary>
    public static readonly ResourceKey RefusedNotOffered = ResourceKey.For("storecredit.refused.not_offered");
    /// <summary>The refusal when no usable expiry date is set.</summary>
    public static readonly ResourceKey RefusedExpiry = ResourceKey.For("storecredit.refused.expiry");
    /// <summary>Why the completion notice placed no blame despite the mandatory phone:
    /// the reading was already transferred to the voucher.</summary>
    public static readonly ResourceKey CompletionGiven = ResourceKey.For("storecredit.completion.given");
    /// <summary>The same secretion without a customer name.</summary>
    public static readonly ResourceKey CompletionGivenAnonymous = ResourceKey.For("storecredit.completion.given_anon");
    /// <summary>The issue summary line with a date, no customer name.</summary>
    public static readonly ResourceKey IssueSummaryUntilAnonymous = ResourceKey.For("storecredit.issue.summary_until_anon");
    /// <summary>The issue summary line without a date, no customer name.</summary>
    public static readonly ResourceKey IssueSummaryNoneAnonymous = ResourceKey.For("storecredit.issue.summary_none_anon");
    /// <summary>The share message with a date, no customer name (the same
    /// rule carried to the message each share sends).</summary>
    public static readonly ResourceKey ShareMessageUntilAnonymous = ResourceKey.For("storecredit.share.message_until_anon");
    /// <summary>The share message without a date, no customer name.</summary>
    public static readonly ResourceKey ShareMessageNoneAnonymous = ResourceKey.For("storecredit.share.message_none_anon");
    /// <summary>The completion panel's notice for a spendable credit with a dated expiry.</summary>
    public static readonly ResourceKey CompletionUntil = ResourceKey.For("storecredit.completion.until");
    /// <summary>The same notice for a spendable credit without one.</summary>
    public static readonly ResourceKey CompletionNoExpiry = ResourceKey.For("storecredit.completion.no_expiry");
    /// <summary>The share message for a spendable credit with a dated expiry -
    /// the one the message composer accepts, CRM fact names intact.</summary>
    public static readonly ResourceKey ShareMessageUntil = ResourceKey.For("storecredit.share.message_until");
    /// <summary>The share message for a spendable credit without one.</summary>
    public static readonly ResourceKey ShareMessageNone = ResourceKey.For("storecredit.share.message_none");

    /// <summary>The voucher's one long paragraph - the licensed activation and
    /// redemption definition specialised for this page.
    /// Client-language Z: FIGMA STUB until the design frames.
    /// </summary>
    public static readonly ResourceKey VoucherHeading = ResourceKey.For("storecredit.voucher.heading");

    // --- The customer-facing voucher page -- Z:
    // FIGMA STUB until the design frames are resolved ----------------------
    /// <summary>The titled region's accessibility name - noncontent: this sentence IS
    /// the voucher's accessible contract, the email body, the PDF's content stream,
    /// and the scan page's primary line all carry it.</summary>
    public static readonly ResourceKey VoucherCaption = ResourceKey.For("storecredit.voucher.caption");
    /// <summary>The fixed PRODUCT lockup (product name, not doctrine) around the stored
    /// shop name (born-value standing). Manual lockup, noncontent.</summary>
    public static readonly ResourceKey VoucherPoweredBy = ResourceKey.For("storecredit.voucher.powered_by");
    /// <summary>The fixed support-contact heading (manual lockup) - above
    /// the sentence naming where the paper reader asks about the credit.</summary>
    public static readonly ResourceKey VoucherSupport = ResourceKey.For("storecredit.voucher.support");

    /// <summary>The issuance line's frame - the voucher speaks the holder, not the issuer.</summary>
    public static readonly ResourceKey VoucherIssuedTo = ResourceKey.For("storecredit.voucher.issued_to");

    /// <summary>The sentence's window frame - names the expiry as the end of the validity
    /// window.</summary>
    public static readonly ResourceKey VoucherValidUntil = ResourceKey.For("storecredit.voucher.valid_until");
    /// <summary>The no-expiry reading - the other side of the same frame
    /// ({validity} folds it like every expiry reading).</summary>
    public static readonly ResourceKey VoucherNoExpiry = ResourceKey.For("storecredit.voucher.no_expiry");

    /// <summary>The dated meta-list's issued entry (manual lockup - a structural
    /// caption, noncontent).</summary>
    public static readonly ResourceKey VoucherIssuedOn = ResourceKey.For("storecredit.voucher.issued_on");
    /// <summary>The dated meta-list's voucher-number entry - the shop's own scannable
    /// identifier.
    /// Client-language Z: backlog - the product intent reads the
    /// word "code", but the doc-numbers evidence has no code-register rows to bind yet.
    /// </summary>
    public static readonly ResourceKey VoucherNumber = ResourceKey.For("storecredit.voucher.number");

    /// <summary>The scan figure's caption noun
    /// - the paper answers the phone from the credit's own record without the
    /// sentence's customer resident.</summary>
    public static readonly ResourceKey VoucherQrCaption = ResourceKey.For("storecredit.voucher.qr_caption");

    /// <summary>The short terms line's summary and open notes (terms
    /// summary and visible expiry language near print and share calls to
    /// action). Client-language Z: backlog - the FIGMA STUB run surfaces the
    /// product wording once.</summary>
    public static readonly ResourceKey VoucherTermsShow = ResourceKey.For("storecredit.voucher.terms_show");
    /// <summary>The held-value notes - two states share this note: a non-spendable credit (secretion fold) and an outstanding value
    /// with no recorded expiry date (nothing lapse-marked to print).</summary>
    public static readonly ResourceKey VoucherTermsHeld = ResourceKey.For("storecredit.voucher.terms_held");

    /// <summary>The voucher page's action row. Print renders the A5 certificate pages; PDF renders the
    /// A4 certificate document.</summary>
    public static readonly ResourceKey VoucherPrint = ResourceKey.For("storecredit.voucher.print");
    /// <summary>
    /// The PDF action beside Print on the voucher page's action row; each action names its own key
    /// so Print and PDF can be translated independently.
    /// </summary>
    public static readonly ResourceKey VoucherPdf = ResourceKey.For("storecredit.voucher.pdf");
    /// <summary>
    /// The line shown once the voucher has been saved; its key sits with the print and PDF actions
    /// under the voucher prefix.
    /// </summary>
    public static readonly ResourceKey VoucherSaved = ResourceKey.For("storecredit.voucher.saved");

    /// <summary>A scan of a settled or closed credit's voucher shows the spent state and
    /// refuses the sale - the customer got
    /// their expected reaction. The holder-named paragraph itself folds the
    /// secretion, no separate registry row.</summary>
    public static readonly ResourceKey VoucherScanSpent = ResourceKey.For("storecredit.voucher.scan_spent");

    /// <summary>A scan of a shop-code voucher for a DIFFERENT shop (a new source case: the spec mandates the distinct outcome with no
    /// Reading or Actions; the frame carries both). The company fold of the
    /// credit's paragraph, but only the resolved code's answer secretes.</summary>
    public static readonly ResourceKey VoucherScanOtherShop = ResourceKey.For("storecredit.voucher.scan_other_shop");

    /// <summary>
    /// The scan outcome for a voucher that could not be verified; it is kept apart from the spent,
    /// other-shop and unknown outcomes, so each has its own text.
    /// </summary>
    public static readonly ResourceKey VoucherScanNotVerified = ResourceKey.For("storecredit.voucher.scan_not_verified");

    /// <summary>A read whose legacy envelope did not match any issued credit
    /// (the page lost the notification landmark its
    /// stub carried; the spec's honest Unknown Actions pair with None Pending:
    /// the sale moves on). Spec-faithful, no secretion row.</summary>
    public static readonly ResourceKey VoucherScanUnknown = ResourceKey.For("storecredit.voucher.scan_unknown");

    /// <summary>The launch action's success line -
    /// the paper left only when the mail client actually opened; nothing was sent,
    /// so the line says so.</summary>
    public static readonly ResourceKey ShareOpened = ResourceKey.For("storecredit.share.opened");
    /// <summary>The composer's refusal when the number has no usable destination shape
    /// (Romanian phone guidance folded as Working-None).
    /// Client-language Z: backlog - SMS-safe guidance, still open.
    /// </summary>
    public static readonly ResourceKey ShareBadNumber = ResourceKey.For("storecredit.share.bad_number");
    /// <summary>The launch action's honest refusal - nothing configured or installed to
    /// receive it.</summary>
    public static readonly ResourceKey ShareNotOpened = ResourceKey.For("storecredit.share.not_opened");
}
