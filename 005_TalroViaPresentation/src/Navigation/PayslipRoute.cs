namespace TalroVia.Presentation.Navigation;

/// <summary>The shell's route from the Employees ▸ Payroll hub to the Payslips
/// surface, wired where shells are constructed; it has the authoritative role
/// context (the section is visible but inert for a user without
/// the workspace role).</summary>
/// <param name="CanOpen">False → the user may not open the workspace.</param>
/// <param name="Open">Go to the Payslips surface showing this pay run.</param>
public sealed record PayslipRoute(Func<bool> CanOpen, Action<Guid> Open);
