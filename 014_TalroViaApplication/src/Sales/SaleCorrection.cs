using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalroVia.Application.Sales;

/// <summary>
/// What re-doing an edited voided sale needs, decided in one place whether or not a till
/// will accept it.
/// </summary>
/// <remarks>
/// The UI decides two things from these types and nothing else: whether to offer the
/// correction, and what its basket should contain. A surface answering a question the
/// kernel owns is a surface that can drift from it.
/// </remarks>
public readonly record struct SaleCorrectionRequest(Guid SaleUid, string Reason);

/// <summary>
/// Void is the goods half and is never rebuilt here; only Context is replaced, so a refreshed
/// correction always reverses the same voided lines.
/// </summary>
public sealed record SaleCorrection(VoidRecord Void, VoidWriteContext Context)
{
  /// <summary>
  /// Re-size the customer half's new debt against the figure it opens at.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The voided-bill card caches both halves at load, and the new total moves when a line
  /// is edited. Without this, the customer half would keep the total it was loaded with
  /// rather than the edited sale's. Called at the moment of choosing Sell.
  /// </para>
  /// <para>
  /// Returns a COPY rather than mutating <see cref="Context"/>: this type is a `sealed record`
  /// and stays immutable.
  /// </para>
  /// </remarks>
  public SaleCorrection Refresh(Money saleTotal) =>
    this with { Context = CustomerHalf(Context.CustomerUid, saleTotal) };

  /// <summary>
  /// The customer half to attach to a correction whose new sale has <paramref name="saleTotal"/>;
  /// the goods half is <see cref="Void"/>'s, untouched.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The new sale's TOTAL is the whole debt basis, and
  /// <see cref="PrepaymentApplicator"/> applies the debtor's standing credit
  /// against exactly this number — so the figure must be the sale's revenue, not
  /// revenue plus the VAT accounted on it.
  /// </para>
  /// <para>
  /// A walk-in — no customer on either bill — carries no half: there is nobody.
  /// </para>
  /// </remarks>
  internal static VoidWriteContext CustomerHalf(Guid customerUid, Money saleTotal) =>
    new(customerUid, customerUid == Guid.Empty ? Money.Zero(saleTotal.Currency) : saleTotal);
}

/// <summary>
/// A sold bill whose edit the caller wants executed once, and the voided bill those lines
/// came from.
/// </summary>
/// <param name="Plan">
/// The goods half's plan. Its inputs are the <em>voided</em> lines, never the edited ones.
/// </param>
/// <param name="CustomerUid">
/// The one the bill loaded with — carried forward as loaded.
/// <strong>The reopened surface MUST submit this as the sale's customer</strong>:
/// the void reversed the voided bill's debt FOR these lines
/// (<see cref="VoidWriteContext.CustomerUid"/>), so selling with the customer dropped or
/// swapped would book the re-sale against a debtor the voided bill never touched.
/// Zero-GUID on a walk-in, which the prepayment leg books as guest auto-pay exactly as it
/// would for any other sale.
/// </param>
/// <param name="InvoiceDiscount">
/// The voided bill's own header allowance. It is a FIXED money amount, not a per-line rate,
/// so editing lines does not scale it — the same amount is reapplied rather than recomputed.
/// </param>
/// <remarks>
/// This reopening seeds lines, discounts and a customer, so the new draft is built anew and
/// re-checked in full; nothing here carries a prior voucher redemption's state forward.
/// </remarks>
public sealed record SaleCorrectionReopening(
  SaleCorrection Plan,
  IReadOnlyList<CartLineInput> Lines,
  Guid CustomerUid,
  string CustomerName,
  CustomerGroupDiscount CustomerGroup,
  ManualDiscount InvoiceDiscount,
  string OriginalNumber,
  TalroVia.Core.Monetary.Money OriginalTotal,
  Guid SalespersonUid = default);
