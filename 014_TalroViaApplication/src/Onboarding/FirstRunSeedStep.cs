namespace TalroVia.Application.Onboarding;

/// <summary>
/// One durable write of first-run, named as <c>afterStep(...)</c> names them in
/// the business-type foundation contract.
///
/// The order is the numbered sequence the contract itself fixes, because
/// <c>afterStep(2)</c>, <c>afterStep(4)</c> and <c>afterStep(6)</c> are telemetry
/// milestones, not storage phases and must never read as database writes.
/// Numbered deliberately: renaming one of these is a telemetry change, not a
/// refactor, and the sequence is the thing that keeps the two from being confused.
/// </summary>
public enum FirstRunSeedStep
{
    /// <summary>
    /// The numbers are the contract's step order and appear in telemetry, so renumbering one is a
    /// telemetry change.
    /// </summary>
    Formats = 1,
    /// <summary>
    /// Step 2 is also a telemetry milestone, not a storage phase.
    /// </summary>
    BusinessInfo = 2,
    BusinessType = 3,
    /// <summary>
    /// Step 4 is also a telemetry milestone, not a storage phase.
    /// </summary>
    Tax = 4,
    Shop = 5,
    /// <summary>
    /// Step 6 is also a telemetry milestone, not a storage phase.
    /// </summary>
    Numbering = 6,
    PaymentMethods = 7,
    Administrator = 8,
}
