/*
 * Each class here is a read-only pay operation built on PayReadOperation. Every one of them
 * requires the PayView permission, originates nothing, is blocked while locked and reports
 * refusals against payslips. The list, estimate and statement reads build a PayslipPlanner over
 * the same services and ledger and combine its plan with ledger balances and loans. The payslip,
 * register, document-reference and opening reads hand the request straight to the ledger reader.
 * Every ReadAsync finishes synchronously through Task.FromResult, and none of them looks at the
 * cancellation token. The outcome always comes back as a PayView that pairs a verdict with an
 * optional body.
 */
using System.Text.Json;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>Reads everyone, with what each of them is owed.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed class ViewPayListOperation : PayReadOperation<PayListRequest, PayList>
{
    private readonly StaffPayServices services;
    private readonly IPayLedgerReader ledger;
    /// <summary>
    /// Built in the constructor over the same services and ledger held in the two fields above, so
    /// plans and balances come from one source.
    /// </summary>
    private readonly PayslipPlanner planner;
    /// <summary>
    /// Currency for every zero this operation creates; a row or total starts from Money.Zero of it.
    /// </summary>
    private readonly Currency currency;

    public ViewPayListOperation(
        StaffPayServices services,
        IPayLedgerReader ledger,
        Currency currency,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // Only services and ledger are checked here; the remaining arguments go to the base
        // constructor.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);

        this.services = services;
        this.ledger = ledger;
        this.currency = currency;
        planner = new PayslipPlanner(services, ledger);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override string? SensitiveReason => "pay-list";

    protected override Task<PayView<PayList>> ReadAsync(UserActor actor, PayListRequest request, CancellationToken cancellationToken)
    {
        // With no AsOf on the request, today from the services is used, and every plan and basis
        // choice below is made against that one date.
        var asOf = request.AsOf ?? services.Today();
        var zero = Money.Zero(currency);
        // All balances are fetched in a single call, and each user is then looked up in this map.
        var balances = ledger.AllBalances();
        var rows = new List<PayListRow>();
        // Grows only by the earnings of rows whose CanBePaid holds; refused rows never add to it.
        var payable = zero;

        // A null Commission service gives an empty map. ToDictionary throws if the same StaffUid
        // appears twice among the leavers owed commission.
        var leavers = (services.Commission?.OwedToLeavers(asOf)
                       ?? Array.Empty<PayCommissionOwed>())
            .ToDictionary(owed => owed.StaffUid);

        // A person with nothing on their basis and no kept hours has no line. Everyone
        // else does, because a set amount is owed without a single day marked.
        foreach (var user in services.Users.List().Where(user =>
                     user.Status == TalroVia.Domain.Security.UserStatus.Active
                     || (user.Status == TalroVia.Domain.Security.UserStatus.Inactive && leavers.ContainsKey(user.Uid))))
        {
            var standing = services.Profiles.StandingBases(user.Uid);

            leavers.TryGetValue(user.Uid, out var departure);

            // Because && short-circuits, the planner runs here only for a non-leaver whose bases
            // are all None or absent. Any row that is kept is planned again below.
            if (departure is null
                && !standing.Any(basis => basis.Kind != PayBasisKind.None)
                && planner.Plan(user.Uid, asOf, includeNotMarkedDays: true).Plan is null)
            {
                continue;
            }

            // Takes the latest basis that has already started by asOf. With bases from 1 Jan and 1
            // Mar and asOf 15 Feb, the 1 Jan record is chosen. OrderBy is stable, so among equal
            // dates the record listed last wins.
            var basisRecord = standing
                .Where(basis => basis.EffectiveFrom <= asOf)
                .OrderBy(basis => basis.EffectiveFrom)
                .LastOrDefault();

            // A chosen record of kind None is shown the same as having no basis at all.
            var basis = basisRecord is null || basisRecord.Kind == PayBasisKind.None
                ? null
                : new PayBasis(basisRecord.EffectiveFrom, basisRecord.Kind, basisRecord.Amount);

            // A user missing from the balance map gets PayBalances.None in the configured
            // currency, so totals can still add them.
            var balance = balances.TryGetValue(user.Uid, out var seen) ? seen : PayBalances.None(currency);
            var agreedInstalment = ledger.AgreedInstalment(user.Uid);
            // Always includes days that were not marked, so the list shows the fullest figure for
            // each person.
            var result = planner.Plan(user.Uid, asOf, includeNotMarkedDays: true);
            // Only the refused row below uses this coverage date; a planned row takes PaidThrough
            // from the plan.
            var paidThrough = services.Coverage.PaidThrough(user.Uid);

            // Outstanding loans are fetched only when the loan balance is non-zero, which saves a
            // ledger call for most people.
            var loans = balance.Loan.IsZero
                ? Array.Empty<LoanStanding>()
                : ledger.OutstandingLoans(user.Uid);

            // Outside a slice a role can see nothing of, with no payment on one of its
            // dates: not owing isn't owing nothing. With either, the figure stands.
            if (result.Plan is null)
            {
                // The refused row takes its name from the user record, carries the planner's
                // refusal, no start date, zero earned and zero day counts. It still keeps the real
                // balances and instalment.
                rows.Add(new PayListRow(
                    user.Uid,
                    PayInputBuilder.NameOf(user),
                    user.JobTitle,
                    basis,
                    paidThrough,
                    null,
                    result.Refusal,
                    zero,
                    0,
                    0,
                    balance,
                    agreedInstalment)
                {
                    Loans = loans,
                    LeftOn = departure?.LeftOn,
                    CommissionOwedAfterLeaving = departure?.Amount,
                });

                // Skipping the rest keeps a refused person's earnings out of payable.
                continue;
            }

            var plan = result.Plan;
            var earned = plan.EarnedSince;
            // Held and unmarked day counts come from the plan's calculation, and the refusal is
            // null because a plan exists.
            var row = new PayListRow(
                user.Uid,
                plan.Name,
                user.JobTitle,
                basis,
                plan.PaidThrough,
                plan.From,
                null,
                earned,
                plan.Calculation.HeldDays.Count,
                plan.Calculation.UnmarkedDays.Count,
                balance,
                agreedInstalment)
            {
                Loans = loans,
                LeftOn = departure?.LeftOn,
                CommissionOwedAfterLeaving = departure?.Amount,
            };

            rows.Add(row);

            // The rule behind CanBePaid lives on the row. Only rows it accepts add to payable,
            // while the totals further down still count every row.
            if (row.CanBePaid)
            {
                payable += earned;
            }
        }

        var ordered = new List<PayListRow>();
        // Rows are sorted by name with current-culture, case-insensitive comparison, so the order
        // can change with the thread culture.
        ordered.AddRange(rows
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
        IReadOnlyList<PayListRow> staff = ordered;

        // Owed, advance and loan are each summed over every row, refused ones included. An empty
        // list yields three zeros in the configured currency.
        var totals = new PayBalances(
            Sum(staff.Select(row => row.Balances.Owed), zero),
            Sum(staff.Select(row => row.Balances.Advance), zero),
            Sum(staff.Select(row => row.Balances.Loan), zero));

        // This read only ever reports Read; an empty staff list is a valid result.
        return Task.FromResult(new PayView<PayList>(
            PayReadVerdict.Read,
            new PayList(asOf, staff, payable, totals)));
    }

    /// <summary>
    /// Folds the amounts with Money addition starting from the given zero, so an empty sequence
    /// returns that zero.
    /// </summary>
    private Money Sum(IEnumerable<Money> amounts, Money zero)
    {
        var total = zero;

        foreach (var amount in amounts)
        {
            total += amount;
        }

        return total;
    }
}

/// <summary>Works one figure out: what a given date would be paid and where it doesn't add up.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed class ViewPayEstimateOperation : PayReadOperation<PayEstimateRequest, PayEstimate>
{
    private readonly StaffPayServices services;
    private readonly IPayLedgerReader ledger;
    private readonly PayslipPlanner planner;
    /// <summary>
    /// Used both for zero amounts and to filter the caller's addition and deduction lines.
    /// </summary>
    private readonly Currency currency;

    public ViewPayEstimateOperation(
        StaffPayServices services,
        IPayLedgerReader ledger,
        Currency currency,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);

        this.services = services;
        this.ledger = ledger;
        this.currency = currency;
        // Same planner wiring as the list read, over this operation's services and ledger.
        planner = new PayslipPlanner(services, ledger);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    // A figure, not a payment: types do these on a hunch; the record is for a pattern of
    // them, not the keystrokes.
    protected override Task<PayView<PayEstimate>> ReadAsync(
        UserActor actor, PayEstimateRequest request, CancellationToken cancellationToken)
    {
        // An unknown person ends the read with UnknownPerson and no body, before any planning.
        var person = services.Users.Find(request.StaffUid);

        if (person is null)
        {
            return Task.FromResult(new PayView<PayEstimate>(PayReadVerdict.UnknownPerson, null));
        }

        var zero = Money.Zero(currency);
        // Plans up to the requested date and honours the caller's choice about unmarked days,
        // unlike the list and statement reads, which always include them.
        var result = planner.Plan(request.StaffUid, request.To, request.IncludeNotMarkedDays);
        var plan = result.Plan;

        if (plan is null)
        {
            // Refused with a named reason, not with total 0 and an IsPaid flag: a manager
            // who can order a payment could otherwise pay someone nobody has marked yet.
            return Task.FromResult(new PayView<PayEstimate>(PayReadVerdict.Read, new PayEstimate(
                request.StaffUid,
                PayInputBuilder.NameOf(person),
                null,
                request.To,
                services.Coverage.PaidThrough(request.StaffUid),
                result.Refusal,
                Array.Empty<PayLine>(),
                Array.Empty<PayLine>(),
                Array.Empty<DateOnly>(),
                Array.Empty<DateOnly>(),
                zero,
                zero,
                zero,
                zero,
                zero,
                ledger.BalancesOf(request.StaffUid),
                LoanAllocations.DefaultInstalment(ledger.OutstandingLoans(request.StaffUid), currency),
                null,
                null)
            {
                // The ledger is asked for outstanding loans twice in this branch, once for
                // DefaultInstalment in the arguments above and again here.
                Loans = ledger.OutstandingLoans(request.StaffUid),
            }));
        }

        // Lines in another currency or with a negative amount are silently dropped. Additions of
        // 50 and −10 in the configured currency sum to 50.
        var additions = Sum(request.Additions);
        var deductions = Sum(request.Deductions);
        // Starts from EarnedSince rather than Calculation.Earned. For example, earned 1000,
        // additions 50 and deductions 30 give 1020.
        var total = plan.EarnedSince + additions - deductions;
        // Settles the total against the plan's balances and loans using the caller's
        // advance-recovery, instalment and pay-now choices. The settlement output may be null,
        // which the advance lookup below allows for.
        var verdict = PaySettlements.Resolve(
            total,
            plan.Balances,
            plan.Loans,
            request.RecoverAdvance,
            request.LoanInstalment,
            request.PayNow,
            out var settlement);

        // Day changes are looked up only when corrections exist, keyed by each correction's From
        // date. With no corrections an empty map avoids the ledger call.
        var changers = plan.Corrections.Count == 0
            ? new Dictionary<DateOnly, DayChange>()
            : ledger.DayChanges(plan.Person.Uid, [.. plan.Corrections.Select(line => line.From)]);

        // Held advances are fetched only when a settlement recovered a non-zero amount.
        var recovered = settlement is null || settlement.Recovered.IsZero
            ? Array.Empty<HeldAdvance>()
            : ledger.HeldAdvances(plan.Person.Uid, settlement.Recovered);

        // A successful estimate always carries a null refusal and the verdict from the settlement.
        return Task.FromResult(new PayView<PayEstimate>(PayReadVerdict.Read, new PayEstimate(
            plan.Person.Uid,
            plan.Name,
            plan.From,
            plan.To,
            plan.PaidThrough,
            null,
            plan.Calculation.Lines,
            plan.Corrections,
            plan.Calculation.HeldDays,
            plan.Calculation.UnmarkedDays,
            plan.Calculation.Earned,
            plan.CorrectionsTotal,
            additions,
            deductions,
            total,
            plan.Balances,
            plan.AgreedInstalment,
            settlement,
            verdict)
        {
            Loans = plan.Loans,
            Changers = changers,
            AdvanceNotes = recovered,
            Basis = plan.Basis,
            Commission = plan.Commission,
            CommissionEntries = plan.CommissionEntries,
            TickDays = plan.Calculation.TickDays,
            IncludedNotMarkedDays = plan.Calculation.IncludedNotMarkedDays,
        }));
    }

    /// <summary>
    /// Adds up only the lines in the configured currency that are not negative, so a wrong line
    /// lowers nothing and raises nothing.
    /// </summary>
    private Money Sum(IReadOnlyList<PayLineInput> lines)
    {
        var total = Money.Zero(currency);

        foreach (var line in lines.Where(line => line.Amount.Currency == currency && !line.Amount.IsNegative))
        {
            total += line.Amount;
        }

        return total;
    }
}

/// <summary>Reads a slip that was made, and says what it repeated.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed class ViewPayslipOperation : PayReadOperation<Guid, PayslipDetail>
{
    private readonly IPayLedgerReader ledger;

    public ViewPayslipOperation(
        IPayLedgerReader ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        this.ledger = ledger;
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override string? SensitiveReason => "payslip";

    /// <summary>
    /// The audited entity is the payslip's own id.
    /// </summary>
    protected override Guid? SensitiveEntity(Guid request) => request;

    protected override Task<PayView<PayslipDetail>> ReadAsync(
        UserActor actor, Guid payslipUid, CancellationToken cancellationToken)
    {
        // A missing slip is reported as UnknownDocument instead of failing.
        var detail = ledger.Payslip(payslipUid);

        return Task.FromResult(detail is null
            ? new PayView<PayslipDetail>(PayReadVerdict.UnknownDocument, null)
            : new PayView<PayslipDetail>(PayReadVerdict.Read, detail));
    }
}

/// <summary>Reads one person's book, in order, with a balance after each entry.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed class ViewPayStatementOperation : PayReadOperation<Guid, PayStatement>
{
    private readonly StaffPayServices services;
    private readonly IPayLedgerReader ledger;
    private readonly PayslipPlanner planner;

    public ViewPayStatementOperation(
        StaffPayServices services,
        IPayLedgerReader ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(ledger);

        this.services = services;
        this.ledger = ledger;
        planner = new PayslipPlanner(services, ledger);
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override string? SensitiveReason => "pay-statement";

    /// <summary>
    /// The audited entity is the staff member whose statement is read.
    /// </summary>
    protected override Guid? SensitiveEntity(Guid request) => request;

    protected override Task<PayView<PayStatement>> ReadAsync(
        UserActor actor, Guid staffUid, CancellationToken cancellationToken)
    {
        var user = services.Users.Find(staffUid);

        if (user is null)
        {
            return Task.FromResult(new PayView<PayStatement>(PayReadVerdict.UnknownPerson, null));
        }

        // Plans as of today with unmarked days included. A refused plan still lets the statement
        // be read, leaving earnedSince null and held days false.
        var result = planner.Plan(staffUid, services.Today(), includeNotMarkedDays: true);
        Money? earnedSince = result.Plan?.EarnedSince;

        // Balances, instalment, coverage, entries, loans and final pay come straight from the
        // ledger for this person, whether or not planning succeeded.
        var statement = new PayStatement(
            staffUid,
            PayInputBuilder.NameOf(user),
            user.JobTitle,
            ledger.BalancesOf(staffUid),
            ledger.AgreedInstalment(staffUid),
            services.Coverage.PaidThrough(staffUid),
            earnedSince,
            result.Plan?.Calculation.HasHeldDays ?? false,
            ledger.Statement(staffUid))
        {
            Loans = ledger.OutstandingLoans(staffUid),
            FinalPay = ledger.FinalPayOf(staffUid),
        };

        return Task.FromResult(new PayView<PayStatement>(PayReadVerdict.Read, statement));
    }
}

/// <summary>Reads the printed papers and the money records, kept apart for a reason at each.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed class ViewPayRegisterOperation : PayReadOperation<PayRegisterQuery, PayRegister>
{
    private readonly IPayLedgerReader ledger;

    public ViewPayRegisterOperation(
        IPayLedgerReader ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        this.ledger = ledger;
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override string? SensitiveReason => "pay-register";

    protected override Task<PayView<PayRegister>> ReadAsync(
        UserActor actor, PayRegisterQuery request, CancellationToken cancellationToken)
    {
        // All four ledger reads get the same query, so slips, payments, advances and loans cover
        // one shared filter.
        var register = new PayRegister(
            ledger.Payslips(request),
            ledger.Payments(request),
            ledger.Advances(request),
            ledger.Loans(request));

        return Task.FromResult(new PayView<PayRegister>(PayReadVerdict.Read, register));
    }
}

/// <summary>Resolves the documents behind movements the ledger didn't write itself.</summary>
[EditionFeature(Feature.StaffSalariesAndBalances)]
public sealed class ViewPayDocumentRefsOperation : PayReadOperation<PayDocumentRefsRequest,
    IReadOnlyList<PayDocumentRef>>
{
    private readonly IPayLedgerReader ledger;

    public ViewPayDocumentRefsOperation(
        IPayLedgerReader ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        this.ledger = ledger;
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Payslip;

    protected override Task<PayView<IReadOnlyList<PayDocumentRef>>> ReadAsync(
        UserActor actor, PayDocumentRefsRequest request, CancellationToken cancellationToken)
    {
        // Each requested source is reduced to a (type, id) pair and resolved in a single ledger
        // call.
        var refs = ledger.DocumentsOf([.. request.Sources.Select(source => (source.SourceType, source.SourceUid))]);

        return Task.FromResult(new PayView<IReadOnlyList<PayDocumentRef>>(PayReadVerdict.Read, refs));
    }
}
