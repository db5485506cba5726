using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Documents;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Sync;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Payments;

/// <param name="PreferredMethodUid">The method that should already be selected when the pane opens, or null for cash, failing that the first selectable one.</param>
public readonly record struct OpenPaymentRequest(DocumentTotals Totals, Guid? PreferredMethodUid = null)
{
    /// <summary>
    /// What the customer this sale is for can still draw on, when there is one. The
    /// operation deliberately does not ask the ledger: the caller has already read it, from the
    /// same place the matching tile showed it, so the dialog and the ceiling cannot disagree.
    /// </summary>
    public Money StoreCreditBalance { get; init; }

    /// <summary>
    /// Whether a customer has been chosen for this sale at all.
    /// </summary>
    public bool HasCustomer { get; init; }

    /// <summary>
    /// Whether this build takes vouchers in payment at all. When it does, the
    /// store credit tender is offered even without a positive balance.
    /// </summary>
    public bool AcceptsVouchers { get; init; }
}

/// <summary>
/// Opens a payment dialog for a confirmable document's totals.
///
/// <para>A refusal returns before anything reaches the operation journal; an opened dialog
/// reserves its row there when the session is created.</para>
/// </summary>
public sealed class OpenPaymentOperation : GuardedOperation<OpenPaymentRequest, PaymentOpenResult>
{
    private readonly OperationJournal journal;
    private readonly IPaymentMethodStore methods;
    private readonly IPaymentMethodNaming naming;
    private readonly IClock clock;
    private readonly Func<PaymentTenderConfiguration> configuration;
    private readonly int deviceOrdinal;

    /// <param name="configuration">Read when the operation runs, not when it is constructed: the
    /// operator can change the till policy while the screen is still open, and a snapshot taken at
    /// construction would quietly ignore the change.</param>
    public OpenPaymentOperation(OperationJournal journal, IPaymentMethodStore methods, IPaymentMethodNaming naming,
        IClock clock, Func<PaymentTenderConfiguration> configuration, int deviceOrdinal, IAuditWriter audit,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(methods);
        ArgumentNullException.ThrowIfNull(naming);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(configuration);

        this.journal = journal;
        this.methods = methods;
        this.naming = naming;
        this.clock = clock;
        this.configuration = configuration;
        this.deviceOrdinal = deviceOrdinal;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesCreate;

    /// <summary>
    /// Opening a dialog for a sale creates nothing on its own - only confirming it
    /// can.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Every refusal returns before the journal is touched, so only an opened session owns a
    /// journal row that must later be confirmed or abandoned.
    /// </summary>
    protected override Task<PaymentOpenResult> ExecuteAsync(UserActor actor, OpenPaymentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        DocumentTotals totals = request.Totals;
        // Checked before the configuration is read, so an unbalanced sale reports its discrepancy
        // even when the till session is also closed.
        if (!totals.IsBalanced)
        {
            // The screen can already show this inline the moment the sale is drafted;
            // reaching the dialog unsettled would mean it sat open.
            return Task.FromResult(new PaymentOpenResult(PaymentOpenOutcome.RefusedTotalsUnbalanced, null, totals.Discrepancy));
        }

        // Read once here and handed to the session, so every value the session takes comes from
        // the same snapshot.
        PaymentTenderConfiguration configured = configuration();
        if (configured.RegisterSessionRequired && !configured.RegisterSessionOpen)
        {
            return Task.FromResult(new PaymentOpenResult(
                PaymentOpenOutcome.RefusedRegisterSessionRequired, null, Money.Zero(totals.Currency)));
        }

        // Store credit is drawn from the full list, not from the selectable ones, so it can be
        // offered even when the method itself is not marked selectable.
        IReadOnlyList<PaymentMethod> all = methods.List();

        // Store credit is listed only when there is credit to apply, or when vouchers are
        // accepted and this build takes it, and then only in its one slot at the end.
        PaymentMethod? storeCredit = all.FirstOrDefault(method => string.Equals(method.Code, "store_credit", StringComparison.Ordinal) && !method.IsArchived);

        // Store credit is kept out of this filter so that, when offered, it is added once and
        // always last.
        List<PaymentMethod> selectable = all
            .Where(method => method.IsSelectable
                && !string.Equals(method.Code, "store_credit", StringComparison.Ordinal)
                // A method withheld by this build is left off the list, not disabled on it.
                && PaymentMethodFeature.IsInBuild(method))
            .ToList();
        // A zero or negative balance alone never offers store credit; vouchers can offer it only
        // when the method is also in this build.
        bool storeCreditOffered = storeCredit is not null && (request.StoreCreditBalance.ScaledUnits > 0
            // Vouchers are taken through the same tender, so accepting them is reason enough to offer it.
            || request.AcceptsVouchers && PaymentMethodFeature.IsInBuild(storeCredit!));
        if (storeCreditOffered)
        {
            selectable.Add(storeCredit!);
        }

        // The session receives this array in the same order, with store credit last when present.
        PaymentMethod[] selectableArray = selectable.ToArray();
        // Can happen even with methods configured, for example when all are archived, unselectable
        // or withheld by this build.
        if (selectableArray.Length == 0)
        {
            // Tender is data, and data can say nowhere to pick from. The overlay has
            // to draw this rather than throw.
            return Task.FromResult(new PaymentOpenResult(
                PaymentOpenOutcome.RefusedNoSelectableMethod, null, Money.Zero(totals.Currency)));
        }

        // Select returns an entry of selectableArray, which is non-empty at this point, so
        // indexing the first entry cannot fail.
        PaymentMethod preferred = Select(selectableArray, request.PreferredMethodUid);

        // The journal row is reserved only here, after every refusal has been ruled out.
        PaymentSession session = new(
            journal.Open(deviceOrdinal, OplogEntityKind.PaymentSet, clock.Effective),
            totals,
            selectableArray,
            preferred,
            naming,
            configured.ChangeRounding,
            configured.QuickTenderSteps,
            configured.QuickTenderDenominations,
            actor.UserUid,
            configured.TenderPrefilled);

        // The ceiling is the balance the caller passed in; with vouchers alone it may be zero or
        // negative.
        if (storeCreditOffered)
        {
            session.SetCeiling(storeCredit!.Uid, request.StoreCreditBalance);
        }

        return Task.FromResult(new PaymentOpenResult(PaymentOpenOutcome.Opened, session, Money.Zero(totals.Currency)));
    }

    /// <summary>
    /// A preferred uid not among the selectable methods, such as one archived or withheld, falls
    /// through to cash rather than failing.
    /// </summary>
    private static PaymentMethod Select(PaymentMethod[] selectable, Guid? preferred)
    {
        if (preferred is Guid uid)
        {
            PaymentMethod? match = selectable.FirstOrDefault(method => method.Uid == uid);
            if (match is not null)
            {
                return match;
            }
        }

        // With no cash method selectable, the first entry wins, which is store credit only when it
        // is the sole choice.
        return selectable.FirstOrDefault(method => string.Equals(method.Code, "cash", StringComparison.Ordinal)) ?? selectable[0];
    }
}

/// <summary>
/// The configuration an opened dialog takes for one sale, and for the whole of it -
/// let it change mid-sale and two legs would not be rounding the same way, and the receipt
/// printed after the sale would quietly be able to disagree about what change actually was.
/// </summary>
public readonly record struct PaymentTenderConfiguration(
    RoundOffPolicy ChangeRounding,
    IReadOnlyList<decimal> QuickTenderSteps,
    IReadOnlyList<decimal> QuickTenderDenominations,
    bool RegisterSessionRequired,
    bool RegisterSessionOpen,
    bool TenderPrefilled);

/// <summary>
/// The path a dialog leaves by without confirming anything: it
/// abandons the session's journal row and changes no document.
/// </summary>
public sealed class PaymentDialogs
{
    private readonly OperationJournal journal;
    private readonly IClock clock;

    public PaymentDialogs(OperationJournal journal, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(clock);
        this.journal = journal;
        this.clock = clock;
    }

    /// <summary>
    /// Abandoning a session twice throws instead of writing a second journal entry.
    /// </summary>
    public AbandonedOperation Abandon(PaymentSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        if (session.IsResolved)
        {
            // Abandoning a confirmed one would quietly move a row the finalisation transaction
            // owns to an abandoned set and get two journal entries reported for one session.
            throw new InvalidOperationException(
                "This payment session has already been confirmed or abandoned. Abandoning a confirmed one would attempt to move a row the finalisation transaction owns.");
        }

        // The journal is updated before the session is marked, so a throw from the journal leaves
        // the session unresolved and able to be abandoned again.
        AbandonedOperation abandoned = journal.Abandon(session.Operation, clock.Effective);
        session.MarkAbandoned();
        return abandoned;
    }
}
