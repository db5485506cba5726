namespace TalroVia.Application.Finance;

/// <summary>A calendar date interval.</summary>
public readonly record struct DateRange(DateOnly From, DateOnly To);
