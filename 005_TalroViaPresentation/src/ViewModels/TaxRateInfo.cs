namespace TalroVia.Presentation.ViewModels;

/// <summary>One tax rate to show: its percentage, and whether it is a group's own or a plain one by itself.</summary>
/// <param name="Percent">The percentage, already scaled.</param>
/// <param name="IsPlain">Whether this rate stands in for no group.</param>
/// <param name="Name">The tax's name.</param>
public readonly record struct TaxRateInfo(decimal Percent, bool IsPlain, string Name);
