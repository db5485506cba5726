namespace TalroVia.Application.Sales;

/// <summary>The finished verdict plus the reopening plan of a sale correction.</summary>
public readonly record struct SaleCorrectionOutcome(SaleCorrectionVerdict Verdict, SaleCorrectionReopening Reopening);
