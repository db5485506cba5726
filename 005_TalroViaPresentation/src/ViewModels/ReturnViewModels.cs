/*
 * Immutable records that carry data into the returns screens: the refund sheet's options, and the
 * rows of the receipt picker. The options include a Plan delegate that turns an amount, a refund
 * mode and a method uid into a RefundPlanResult. Each picker row holds a list of matches whose
 * text comes in segments.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Everything <see cref="ReturnRefundSheetViewModel"/> needs, gathered in one place.
/// </summary>
public sealed record ReturnRefundOptions(
    Func<Money, RefundMode, Guid, RefundPlanResult> Plan,
    IReadOnlyList<RefundRailMethod> Methods,
    string StoreCreditName,
    bool HasCustomer,
    string CustomerName,
    string OriginalMethodName,
    RefundMode DefaultMode,
    Guid DefaultMethodUid,
    bool AllowMoneyBack = true,
    bool AllowStoreCredit = true,
    bool CustomerHasPhone = true,
    StoreCreditExpiryKind DefaultExpiry = StoreCreditExpiryKind.None,
    DateOnly Today = default,
    ReturnWindowFacts? Window = null);

/// <summary>
/// A sale shown in the returns receipt picker.
/// </summary>
public sealed record ReturnSaleRowViewModel(
    Guid Uid,
    string Number,
    string Meta,
    string Amount,
    bool IsSelected,
    bool IsVoided,
    string VoidedLabel,
    IReadOnlyList<ReturnMatchViewModel> MatchedOn)
{
    /// <summary>
    /// Derived from the list count, so a sale with an empty MatchedOn list reports false.
    /// </summary>
    public bool HasMatchedOn => MatchedOn.Count > 0;
}

/// <summary>
/// One entry in a row's MatchedOn list: a label plus its text segments.
/// </summary>
public sealed record ReturnMatchViewModel(
    string Label,
    IReadOnlyList<ReturnMatchSegment> Segments);

/// <summary>
/// A run of text with its own IsHit flag.
/// </summary>
public sealed record ReturnMatchSegment(string Text, bool IsHit);
