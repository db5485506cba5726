namespace TalroVia.Application.Onboarding;

/// <summary>
/// Every step the wizard can show, named once. The enum's <i>order</i> is never
/// what decides which step is next - that is the emitted sequence's job
/// (<see cref="OnboardingFlowService.EmittedSequence"/>, Rules 1-9), and the page
/// order the wizard pages through is entirely separate.
/// </summary>
public enum OnboardingStep
{
    /// <summary>
    /// Gaps in the numbering are deliberate: values are stored, so existing numbers must not move,
    /// and numeric order never decides which step comes next.
    /// </summary>
    Language = 1,
    BusinessInfo = 2,
    BusinessType = 3,
    CurrencyAndFormats = 4,
    Tax = 5,
    Shop = 6,
    /// <summary>
    /// Seven is not used; a stored value must never be reused for a different step.
    /// </summary>
    Administrator = 8,
    PaymentMethods = 9,
    Products = 10,
    /// <summary>
    /// Values skip 11 to 13, so a new step takes a fresh number rather than filling the gap.
    /// </summary>
    Summary = 14,
    NumberingSeries = 15,
    Account = 16,
    Printer = 17,
    Staff = 18,
    ReturnsReviewed = 19,
    PermissionsReviewed = 20,
    ApprovalsReviewed = 21,
    TaxNumbersReviewed = 22,
    PosRulesReviewed = 23,
    CreditReviewed = 24,
    OpeningBalancesReviewed = 25,
    DayStartReviewed = 26,
    ReceiptDesignReviewed = 27,
    NumberingReviewed = 28,
    LowStockReviewed = 29,
    AlertsReviewed = 30,
    DevicesReviewed = 31,
    SecondComputerReviewed = 32,
    PriceListsReviewed = 33,
    CustomerGroupsReviewed = 34,
    AttendancePayReviewed = 35,
}
