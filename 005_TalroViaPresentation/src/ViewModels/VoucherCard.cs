using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One voucher card: the voucher's total, how much of it has been redeemed, what is left
/// of it, and when it lapses, each with its label and already formatted for display.
/// </summary>
[EditionFeature(Feature.PaymentsBasic)]
public sealed record VoucherCard(
    string Title,
    string ValueLabel,
    string Value,
    string RedeemedLabel,
    string Redeemed,
    string LeftLabel,
    string Left,
    string ExpiresLabel,
    string Expires);
