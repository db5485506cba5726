/*
 * Checks that operations needing a second person's sign-off go through only when the named
 * approver holds the right permission, that an adjustment is valued on its stocked lines, that a
 * stock-out leaves unmovable serials behind, and that wrong PINs lock a user switch. The approval
 * tests build an ApprovalAttestation from a per-user permission lookup and the policy for each
 * approvable operation, then invoke the operation twice, refused and then with an entitled
 * approver. The nested store classes answer only the reads each path makes and throw
 * NotSupportedException for the rest, so an unexpected call fails the test.
 */
using TalroVia.Application.Customers;
using TalroVia.Application.Features.Variants;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Tests.Persistence;
using TalroVia.Core.Auditing;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Core.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Tests.Application;

public sealed class ApprovalAndSignInTests
{
    /// <summary>
    /// Swallows every audit event so operations run without an audit store.
    /// </summary>
    private sealed class NoAudit : IAuditWriter
    {
        public void Enqueue(AuditEvent auditEvent) { }

        public Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Grants each given key with no limit.
    /// </summary>
    private static EffectivePermissionSet Holding(params PermissionKey[] keys) =>
        EffectivePermissionSet.Of(keys.Select(key => KeyValuePair.Create(key, PermissionLimit.Unbounded)));

    [Fact]
    public async Task A_fefo_override_is_recorded_only_with_an_approver_who_holds_the_override()
    {
        Guid cashier = Guid.NewGuid(), manager = Guid.NewGuid();
        // Only the manager holds the FEFO override; every other uid resolves to no permissions.
        ApprovalAttestation approvals = new(uid => uid == manager ? Holding(Permissions.SalesOverrideFefo) : EffectivePermissionSet.None,
            operation => ApprovalPolicies.For(operation));
        OverrideFefoOperation fefo = new(new NoAudit(), Guid.NewGuid(), null, approvals);
        // The cashier can sell but not override, so the override has to come from an approver.
        UserActor actor = new(cashier, Holding(Permissions.SalesCreate));
        FefoOverrideAttempt attempt = new(Guid.NewGuid(), null, Guid.NewGuid(), new DateOnly(2027, 1, 31), Guid.NewGuid(), "Milk 1L", cashier);

        // Without an approver the attempt is held as needing approval rather than recorded.
        Assert.Equal(BatchOverrideVerdict.NeedsApproval, (await fefo.InvokeAsync(actor, attempt)).Result);
        // Naming the manager as approver is what turns the same attempt into a recorded override.
        Assert.Equal(BatchOverrideVerdict.Recorded, (await fefo.InvokeAsync(actor, attempt with { ApprovedBy = manager })).Result);
    }

    /// <summary>Products with nothing on hand, and a writer that applies every adjustment.</summary>
    private sealed class Shelf(IReadOnlyDictionary<Guid, StockedProduct> products) : IAdjustmentWriter, IStockedProductQuery, IStockPositionQuery
    {
        public StockedProduct? Find(Guid productUid) => products.TryGetValue(productUid, out StockedProduct product) ? product : null;
        /// <summary>
        /// A default valuation for every product and location, so nothing is on hand anywhere.
        /// </summary>
        public StockValuation At(Guid productUid, Guid locationUid, Unit baseUnit) => default;
        /// <summary>
        /// Accepts every adjustment and echoes its line count.
        /// </summary>
        public Task<AdjustmentOutcome> ApplyAsync(Guid actorUid, Guid? registerUid, NewAdjustment request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AdjustmentOutcome(AdjustmentVerdict.Applied, Guid.NewGuid(), "ADJ-1", request.Lines.Count));
        /// <summary>
        /// Members the adjustment path is not expected to reach throw, so a stray call fails the
        /// test.
        /// </summary>
        public Task<AdjustmentOutcome> VoidAsync(Guid actorUid, Guid? registerUid, AdjustmentVoidRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
        public Task<SerialIntakeWrite> RegisterSerialsAsync(Guid actorUid, Guid? registerUid, SerialIntakePlan plan, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
        public SerialIntakeWrite FindIntake(Guid clientKey) => throw new NotSupportedException();
        public IReadOnlyList<LocationStock> AcrossLocations(Guid productUid, Unit baseUnit) => throw new NotSupportedException();
        public IReadOnlyDictionary<Guid, IReadOnlyList<LocationStock>> AcrossLocationsMany(IReadOnlyList<ProductBaseUnit> products) => throw new NotSupportedException();
        public Money ShopStockValue() => throw new NotSupportedException();
        public bool HoldsStock(Guid productUid) => throw new NotSupportedException();
        public bool LocationHoldsStock(Guid locationUid) => throw new NotSupportedException();
        public IReadOnlyDictionary<Guid, int> ProductsHeldByLocation() => throw new NotSupportedException();
    }

    /// <summary>
    /// A base unit shared by the adjustment tests.
    /// </summary>
    private static readonly Unit Each = Unit.CreateBase("EA", 0);

    /// <summary>
    /// One line taking two units of the product out, with an empty note and an optional approver.
    /// </summary>
    private static NewAdjustment Writing(MovementReason reason, Guid product, Guid? approvedBy = null) =>
        new(Guid.NewGuid(), reason, "", [new AdjustmentLineRequest(product, Quantity.FromDecimal(-2m, Each))], approvedBy);

    [Fact]
    public async Task A_stock_adjustment_is_valued_on_its_stocked_lines_only()
    {
        Money cost = Money.FromDecimal(50m, Currency.Pkr);
        Guid soap = Guid.NewGuid(), bags = Guid.NewGuid();
        // Soap and bags share a cost of 50 each, but only soap is a stocked product.
        Shelf shelf = new(new Dictionary<Guid, StockedProduct>
        {
            [soap] = new(ProductType.Stocked, Each, cost),
            [bags] = new(ProductType.NonStocked, Each, cost),
        });
        // Nobody is entitled to approve here, so the test only sees whether approval is asked for.
        CreateAdjustmentOperation create = new(shelf, shelf, shelf, new NoAudit(),
            new(_ => EffectivePermissionSet.None, operation => ApprovalPolicies.For(operation)), Currency.Pkr, Guid.NewGuid(), null);
        // An adjusting limit of zero leaves any adjustment valued above zero to approval.
        UserActor actor = new(Guid.NewGuid(), EffectivePermissionSet.Of([KeyValuePair.Create(Permissions.InventoryAdjust, PermissionLimit.UpTo(0))]));

        // A clerk with no adjusting limit needs approval for Rs 100 of stock, but a non-stocked line moves no stock.
        Assert.Equal(GuardVerdict.ApprovalRequired, (await create.InvokeAsync(actor, Writing(MovementReason.Damage, soap))).Verdict);
        Assert.Equal(GuardVerdict.Executed, (await create.InvokeAsync(actor, Writing(MovementReason.Damage, bags))).Verdict);
    }

    [Fact]
    public async Task A_loss_or_theft_adjustment_holds_its_approver_to_the_stock_loss_rule()
    {
        Guid soap = Guid.NewGuid(), clerk = Guid.NewGuid(), manager = Guid.NewGuid();
        // Soap has no cost, so this test turns on the approver rule rather than on a value limit.
        Shelf shelf = new(new Dictionary<Guid, StockedProduct> { [soap] = new(ProductType.Stocked, Each, null) });
        // Records every operation whose policy is looked up, to show which rule the approver is
        // held to.
        List<ApprovableOperation> asked = [];
        ApprovalAttestation approvals = new(uid => uid == manager ? Holding(Permissions.ApproveStockAdjustment) : EffectivePermissionSet.None, operation =>
        {
            asked.Add(operation);
            return ApprovalPolicies.For(operation);
        });
        CreateAdjustmentOperation create = new(shelf, shelf, shelf, new NoAudit(), approvals, Currency.Pkr, Guid.NewGuid(), null);
        // The clerk may adjust with no limit, so the refusal below comes from the approver, not
        // the clerk.
        UserActor actor = new(clerk, Holding(Permissions.InventoryAdjust));

        // The clerk names themself as approver and lacks ApproveStockAdjustment, so the loss is
        // refused.
        Assert.Equal(AdjustmentVerdict.RefusedApproverNotEntitled,
            (await create.InvokeAsync(actor, Writing(MovementReason.LossOrTheft, soap, clerk))).Result.Verdict);
        // A loss or theft consulted only the StockLoss policy.
        Assert.Equal([ApprovableOperation.StockLoss], asked);
        // The manager holds ApproveStockAdjustment, which the StockLoss policy accepts, so the
        // same loss is applied.
        Assert.Equal(AdjustmentVerdict.Applied, (await create.InvokeAsync(actor, Writing(MovementReason.LossOrTheft, soap, manager))).Result.Verdict);
    }

    [Fact]
    public void Taking_a_products_stock_out_leaves_an_available_unit_that_cannot_be_moved()
    {
        Guid movable = Guid.NewGuid();
        // One location with a zero quantity and two in-stock serials, the first with its flag set
        // and the second without.
        ParentStockBreakdown stock = new(Guid.NewGuid(), "Zentel Z9", Each, Each, false, true,
            [new(Guid.NewGuid(), "Shop floor", Quantity.Zero(Each), [],
                [new(movable, "ZT9A0001", SerialState.InStock, true), new(Guid.NewGuid(), "ZT9A0002", SerialState.InStock, false)])], []);

        // The stock-out must build exactly one adjustment with exactly one line; Assert.Single
        // throws otherwise.
        AdjustmentLineRequest line = Assert.Single(Assert.Single(AdjustMainStockOut.Build(stock, MovementReason.Damage, null, Guid.NewGuid())).Lines);
        Assert.Equal([movable], line.SerialUids!);
        // One serial out gives a delta of -1 base unit; the unflagged serial stays behind.
        Assert.Equal(-1m, line.Delta.ToDecimal());
    }

    /// <summary>One walk-in sale of two items paid in cash, with nothing returned from it yet.</summary>
    private sealed class OneSale(SaleHistoryDocument sale) : IReturnStore, IReturnDocumentWriter, ISaleHistoryStore, IPartyLedgerStore, IStockedProductQuery, IStockLedgerQuery
    {
        /// <summary>
        /// Only the one sale is found; any other uid gives null.
        /// </summary>
        public SaleHistoryDocument? Find(Guid uid) => uid == sale.Summary.Uid ? sale : null;
        /// <summary>
        /// Nothing has been returned or refunded against the sale yet.
        /// </summary>
        public long ReturnedScaledUnits(Guid saleLineUid) => 0;
        public IReadOnlyDictionary<Guid, long> RefundedByMethod(Guid saleUid) => new Dictionary<Guid, long>();
        public VoidRecord VoidOf(Guid saleUid) => null!;
        public IReadOnlyList<StockLedgerEntry> Read(StockLedgerQuery query) => [];
        /// <summary>
        /// Hands back the return document unchanged without storing anything.
        /// </summary>
        public Task<ReturnDocument> WriteAsync(ReturnDocument document, IReadOnlyList<ReturnSettlement> settlement, IReadOnlyList<ReturnRestock> restock,
            ReturnWriteContext context, CancellationToken cancellationToken = default) => Task.FromResult(document);
        /// <summary>
        /// IReturnStore.Find and IStockedProductQuery.Find share a signature with the sale lookup,
        /// so they are implemented explicitly and throw, leaving the public Find to serve sale
        /// history.
        /// </summary>
        ReturnDocument? IReturnStore.Find(Guid uid) => throw new NotSupportedException();
        public IReadOnlyList<ReturnDocument> ForSale(Guid saleUid) => throw new NotSupportedException();
        public IReadOnlyList<ReturnSettlement> SettlementOf(Guid returnUid) => throw new NotSupportedException();
        public SaleHistoryDocument? FindByNumber(string businessNumber) => throw new NotSupportedException();
        public SaleSummary? Last(Guid? userUid = null) => throw new NotSupportedException();
        public IReadOnlyList<SaleSummary> Search(SaleSearch search) => throw new NotSupportedException();
        public SalePage SearchPage(SaleSearch search) => throw new NotSupportedException();
        public SaleDetail? Detail(Guid uid) => throw new NotSupportedException();
        public TalroVia.Application.Printing.FinalisedDocumentReceipt Receipt(Guid uid) => throw new NotSupportedException();
        public void Append(PartyLedgerEntry entry) => throw new NotSupportedException();
        public void Append(PartyLedgerEntry entry, LedgerJournal journal, IReadOnlyList<Guid> postingUids, NumberedDocumentType sourceType, DateOnly businessDay) =>
            throw new NotSupportedException();
        public bool AppendReversal(PartyLedgerEntry reversal, NumberedDocumentType postedUnder, DateOnly businessDay, Func<Guid> newId) => throw new NotSupportedException();
        public (IReadOnlyList<PartyLedgerEntry> Entries, bool HasMore) Read(KhataQuery query, PartyKind kind = default) => throw new NotSupportedException();
        public Money NetBefore(Guid partyUid, DateTimeOffset? before, PartyKind kind = default) => throw new NotSupportedException();
        public LedgerBalance BalanceOf(Guid partyUid, PartyKind kind = default) => throw new NotSupportedException();
        public IReadOnlyList<(Guid PartyUid, LedgerBalance Balance)> OutstandingBalances(int limit, PartyKind kind = default) => throw new NotSupportedException();
        public Money OutstandingTotal(PartyKind kind = default) => throw new NotSupportedException();
        StockedProduct? IStockedProductQuery.Find(Guid productUid) => throw new NotSupportedException();
        public StockValuation OpeningBefore(Guid productUid, Guid locationUid, DateOnly beforeBusinessDay, Unit baseUnit) => throw new NotSupportedException();
        public Quantity MovementBetween(Guid productUid, Guid locationUid, Guid? batchUid, DateTimeOffset after, DateTimeOffset until, Unit baseUnit) =>
            throw new NotSupportedException();
    }

    [Fact]
    public async Task A_cash_refund_goes_through_only_with_an_approver_who_holds_the_refund_approval()
    {
        Money Rs(decimal amount) => Money.FromDecimal(amount, Currency.Pkr);
        Unit each = Unit.CreateBase("EA", 0);
        RefundMethod cash = new(Guid.NewGuid(), "Cash", PaymentBehaviourClass.Cash);
        // Two units at Rs 450 make the Rs 900 line total, which the single cash payment covers.
        SaleHistoryLine line = new(Guid.NewGuid(), 1, OtherItems.ProductUid, "Basket", "", Quantity.FromDecimal(2m, each), Rs(450m), Rs(0m), Rs(900m), Rs(0m), Rs(900m));
        SaleHistoryDocument sale = new(new SaleSummary(Guid.NewGuid(), "INV-000001", new DateOnly(2026, 12, 1), DateTimeOffset.UtcNow, Rs(900m),
            Guid.Empty, "Walk-in", Guid.NewGuid(), Guid.Empty, 1, 1), [line], [new SaleHistoryPayment(1, cash.Uid, "Cash", Rs(900m), Rs(900m), Rs(0m), Rs(0m))]);
        Guid cashier = Guid.NewGuid(), manager = Guid.NewGuid();
        // Only the manager holds the refund approval key.
        ApprovalAttestation approvals = new(uid => uid == manager ? Holding(PermissionKey.For("approve.refund")) : EffectivePermissionSet.None,
            operation => ApprovalPolicies.For(operation));
        OneSale shop = new(sale);
        TestClock clock = new();
        // All six stores are the one OneSale instance and the other arguments are fixed delegates
        // and defaults, so only ApprovedBy differs between the two calls.
        TakeReturnOperation take = new(shop, shop, shop, shop, shop, shop, _ => Rs(0m), () => Guid.Empty, () => (Guid.Empty, null!),
            () => BusinessDayCalendar.Create(BusinessTimeZone.Resolve("UTC"), TimeOnly.MinValue), () => cash, () => [cash], () => "Changed mind",
            () => Guid.Empty, new Uuid7Generator(clock, clock), clock, new NoAudit(), () => new DateOnly(2026, 12, 2), () => Guid.NewGuid(),
            Guid.NewGuid(), null, Currency.Pkr, () => null, new FixedRefundPolicySource(RefundPolicy.Default), null, 0,
            new ReturnWindowDependencies(() => 0, approvals));
        UserActor actor = new(cashier, Holding(Permissions.SalesReturn));
        // Returns one of the two units sold.
        NewReturn request = new(sale.Summary.Uid, [new ReturnedLine(line.Uid, Quantity.FromDecimal(1m, each))], "Changed mind", "", cashier);

        // As built, the request is refused because its approver is the requester; naming the
        // manager records it.
        Assert.Equal(ReturnVerdict.ApproverIsRequester, (await take.InvokeAsync(actor, request)).Result.Verdict);
        Assert.Equal(ReturnVerdict.Recorded, (await take.InvokeAsync(actor, request with { ApprovedBy = manager })).Result.Verdict);
    }

    /// <summary>
    /// A store holding one user; it finds no one by username, treats logins as no-ops and never
    /// reports a last administrator.
    /// </summary>
    private sealed class OneUser(User user) : IUserStore
    {
        public User? Find(Guid uid) => uid == user.Uid ? user : null;

        public User? FindByUsername(string normalisedUsername) => null;

        public void Add(User added) => throw new NotSupportedException();

        public void Update(User updated) => throw new NotSupportedException();

        public void RecordLogin(Guid uid, DateTimeOffset effectiveUtc) { }

        public bool IsLastActiveAdministrator(Guid uid) => false;

        public IReadOnlyList<User> List() => [user];
    }

    /// <summary>
    /// No stored credential and no user behind any PIN verifier, so every PIN entered is wrong.
    /// </summary>
    private sealed class NoPins : ICredentialStore
    {
        public StoredCredential? Find(Guid userUid, CredentialMethod method) => null;

        public void Save(StoredCredential credential) => throw new NotSupportedException();

        public int Retire(Guid userUid) => 0;

        public IReadOnlyList<Guid> FindActiveUsersByPinVerifier(ReadOnlySpan<byte> verifier) => [];

        public PinSaltOutcome PinSalt(Guid branchUid) => new(PinSaltVerdict.Available, new byte[16]);

        public IReadOnlyList<CredentialVerifier> ReadPasswordHistory(Guid userUid, int depth) => [];

        public void AppendPasswordHistory(Guid userUid, CredentialVerifier verifier, int depth) { }
    }

    private sealed class Failures : IAuthFailureStore
    {
        /// <summary>
        /// Lockout state per user, kept for the life of the instance so failures accumulate across
        /// attempts.
        /// </summary>
        private readonly Dictionary<Guid, LockoutState> held = [];

        public LockoutState Read(Guid userUid) => held.GetValueOrDefault(userUid, LockoutState.None);

        public void Write(Guid userUid, LockoutState state) => held[userUid] = state;
    }

    private sealed class Policy : ICredentialPolicyStore
    {
        /// <summary>
        /// The default policy with the lockout threshold lowered to three failures.
        /// </summary>
        public CredentialPolicy Read() => CredentialPolicy.Default with { LockoutThreshold = 3 };

        public void Write(CredentialPolicy policy) { }
    }

    private sealed class QuickKdf : IMemoryHardKdf
    {
        /// <summary>
        /// Ignores the secret and salt and only clears the output, so deriving costs nothing in the
        /// test.
        /// </summary>
        public void Derive(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> salt, Argon2idParameters parameters, Span<byte> destination) =>
            destination.Clear();
    }

    [Fact]
    public async Task Wrong_pins_on_a_switch_lock_it_at_the_lockout_threshold()
    {
        Assert.Equal(UsernameVerdict.Valid, Username.TryCreate("owner", out Username name));
        User owner = new() { Uid = Guid.NewGuid(), Username = name, BranchUid = Guid.NewGuid(), IsAdministrator = true, Status = UserStatus.Active };
        AuthenticationService signIn = new(new OneUser(owner), new NoPins(), new Failures(), new Policy(), new QuickKdf(),
            DevicePepper.Generate(), new TestClock(), new NoAudit(), owner.BranchUid, null);
        // Records a password sign-in for the owner before any PIN switch is tried.
        signIn.Session.RecordPasswordAuthentication(owner.Uid);

        List<AuthenticationVerdict> verdicts = [];
        foreach (string pin in new[] { "1111", "2222", "3333", "4444" })
        {
            verdicts.Add((await signIn.SwitchUserWithPinAsync(pin.AsMemory())).Verdict);
        }

        // With a threshold of three, failures one and two report InvalidCredentials; the third
        // reaches the threshold and reports Locked, and the fourth stays Locked.
        Assert.Equal([AuthenticationVerdict.InvalidCredentials, AuthenticationVerdict.InvalidCredentials,
            AuthenticationVerdict.Locked, AuthenticationVerdict.Locked], verdicts);
    }
}
