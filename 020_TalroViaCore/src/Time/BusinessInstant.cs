namespace TalroVia.Core.Time;

/// <summary>
/// The instant a business wall-clock reading stands for, from
/// <see cref="BusinessTimeZone.ToInstant"/>.
/// </summary>
/// <param name="Utc">The instant, in UTC.</param>
public readonly record struct BusinessInstant(DateTimeOffset Utc);
