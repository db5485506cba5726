using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// The customer half a void is written with: whose khata the voided bill charged, and how
/// much of it the void credits back.
/// </summary>
/// <param name="CustomerUid">The voided bill's customer; the empty uid on a walk-in.</param>
/// <param name="KhataCredit">
/// The sale total the bill (or a correction's re-sale) opens at; zero on a walk-in, where there is nobody to
/// credit. The store credits <paramref name="CustomerUid"/>'s khata with what the voided bill actually charged
/// to it, no more and no less, as the sale's mirrored journal takes that off receivables.
/// </param>
public sealed record VoidWriteContext(Guid CustomerUid, Money KhataCredit);
