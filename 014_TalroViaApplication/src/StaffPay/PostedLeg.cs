using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>One posted ledger leg: an account with its debit and its credit.</summary>
[EditionFeature(Feature.StaffPay)]
public readonly record struct PostedLeg(int AccountCode, Money Debit, Money Credit);
