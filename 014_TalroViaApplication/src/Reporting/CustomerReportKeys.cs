using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Translation keys for the customer Viewers: what customers owe, the
/// account statement and the payment history.
///
/// Keys say what is meant rather than what the screen says today.
/// </summary>
[EditionFeature(Feature.AgePlanning)]
public static class CustomerReportKeys
{
    /// <summary>Owed within 30 days.</summary>
    public const string Band0To30 = "reports.customers.column.band-0-30";

    /// <summary>Owed 31 to 60 days.</summary>
    public const string Band31To60 = "reports.customers.column.band-31-60";

    /// <summary>Owed 61 to 90 days.</summary>
    public const string Band61To90 = "reports.customers.column.band-61-90";

    /// <summary>Owed over 90 days.</summary>
    public const string BandOver90 = "reports.customers.column.band-over-90";

    /// <summary>What the customer owed in total.</summary>
    public const string TotalOwed = "reports.customers.column.total-owed";

    /// <summary>When they last paid.</summary>
    public const string LastPaid = "reports.customers.column.last-paid";

    /// <summary>Whether payment is late.</summary>
    public const string Overdue = "reports.customers.column.overdue";

    /// <summary>How long their oldest unpaid amount has waited.</summary>
    public const string Waiting = "reports.customers.column.waiting";

    /// <summary>Tile heading for what is owed to the shop.</summary>
    public const string TileOwedToYou = "reports.customers.tile.owed-to-you";

    /// <summary>Tile heading for customers owing.</summary>
    public const string TileCustomersOwing = "reports.customers.tile.customers-owing";

    /// <summary>Tile heading for the over-30-days share.</summary>
    public const string TileOlderThan30 = "reports.customers.tile.older-than-30";

    /// <summary>Tile heading for the longest wait.</summary>
    public const string TileLongestWait = "reports.customers.tile.longest-wait";

    /// <summary>Tile heading for overdue in total.</summary>
    public const string TileOverdueInTotal = "reports.customers.tile.overdue-in-total";

    /// <summary>Tile heading for the customers on the call list.</summary>
    public const string TileCustomersToCall = "reports.customers.tile.customers-to-call";

    /// <summary>Tile heading for the amount waiting over 90 days.</summary>
    public const string TileOver90 = "reports.customers.tile.over-90";

    /// <summary>Caption under the section's total.</summary>
    public const string DetailShareOfOwed = "reports.customers.detail.share-of-owed";

    /// <summary>Caption under the share owing over 30 days.</summary>
    public const string DetailOwingOver30 = "reports.customers.detail.owing-over-30";

    /// <summary>Caption under who has waited longest.</summary>
    public const string DetailWaitWho = "reports.customers.detail.wait-who";

    /// <summary>Caption used when only one customer is on the call list.</summary>
    public const string DetailOneCustomer = "reports.customers.detail.one-customer";

    /// <summary>Caption used when none or several customers are on the call list.</summary>
    public const string DetailCustomers = "reports.customers.detail.customers";

    /// <summary>"{0} day".</summary>
    public const string DaysOne = "reports.customers.days.one";

    /// <summary>"{0} days".</summary>
    public const string Days = "reports.customers.days.other";

    /// <summary>"{0} customer" — the one-customer footer.</summary>
    public const string TotalAllOne = "reports.customers.total.all-one";

    /// <summary>"{0} customers" — the footer.</summary>
    public const string TotalAll = "reports.customers.total.all";

    /// <summary>"{0} customer" — the one-overdue footer.</summary>
    public const string TotalOverdueOne = "reports.customers.total.overdue-one";

    /// <summary>"{0} customers" — the overdue footer.</summary>
    public const string TotalOverdue = "reports.customers.total.overdue";

    /// <summary>Row for all other customers.</summary>
    public const string AllOtherCustomers = "reports.customers.row.all-other-customers";

    /// <summary>Words under the ageing breakdown.</summary>
    public const string NoticeHowBandsAreCounted = "reports.customers.notice.how-bands-are-counted";

    /// <summary>Words under the ageing breakdown.</summary>
    public const string NoticeWhatOverdueMeans = "reports.customers.notice.what-overdue-means";

    // ----- The account statement -----------------------------------------

    // The statement is read from a printout: its columns say what happened,
    // when, by how much, and how much the customer owed afterwards.

    /// <summary>Column: what happened.</summary>
    public const string WhatHappened = "reports.customers.column.what-happened";

    /// <summary>Column: the document number.</summary>
    public const string Number = "reports.customers.column.number";

    /// <summary>Column: the amount added to the account.</summary>
    public const string Added = "reports.customers.column.added";

    /// <summary>Column: what the customer owes afterwards.</summary>
    public const string TheyOwe = "reports.customers.column.they-owe";

    /// <summary>Tile: what the customer owed on the statement's first date.</summary>
    public const string TileTheyOwedOn = "reports.customers.tile.they-owed-on";

    /// <summary>Tile: what the customer owes now.</summary>
    public const string TileTheyOweNow = "reports.customers.tile.they-owe-now";

    /// <summary>First row: the customer's balance when the statement starts.</summary>
    public const string OpeningBalance = "reports.customers.row.opening-balance";

    /// <summary>Footer label over the money columns.</summary>
    public const string TotalsLabel = "reports.customers.total.totals";

    // What happened, in words, for each kind of account movement.

    /// <summary>A sale put to the account.</summary>
    public const string EventSaleOnCredit = "reports.customers.event.sale-on-credit";

    /// <summary>Money received off the account.</summary>
    public const string EventPaymentReceived = "reports.customers.event.payment-received";

    /// <summary>Goods taken back off the account.</summary>
    public const string EventReturn = "reports.customers.event.return";

    /// <summary>A refund recorded on the account.</summary>
    public const string EventRefund = "reports.customers.event.refund";

    /// <summary>A credit note credited to the account.</summary>
    public const string EventCreditNote = "reports.customers.event.credit-note";

    /// <summary>A debit note debited to the account.</summary>
    public const string EventDebitNote = "reports.customers.event.debit-note";

    /// <summary>A discount given after a sale.</summary>
    public const string EventLateDiscount = "reports.customers.event.late-discount";

    /// <summary>An amount written off.</summary>
    public const string EventWriteOff = "reports.customers.event.write-off";

    /// <summary>An amount corrected by hand.</summary>
    public const string EventAdjustment = "reports.customers.event.adjustment";

    // ----- The customer's payment history ---------------------------------

    // One line per payment: the receipt it is keyed to, when it came, how
    // much, how it was paid, who took it, and at which till.

    /// <summary>Column: the receipt the payment is keyed to.</summary>
    public const string Receipt = "reports.customers.column.receipt";

    /// <summary>Column: when the money came in.</summary>
    public const string When = "reports.customers.column.when";

    /// <summary>Column: how the money was paid.</summary>
    public const string PaidBy = "reports.customers.column.paid-by";

    /// <summary>Column: who took the money.</summary>
    public const string TakenBy = "reports.customers.column.taken-by";

    /// <summary>Column: the till the money came in at.</summary>
    public const string Computer = "reports.customers.column.computer";

    /// <summary>Tile: money received in the period.</summary>
    public const string TileReceived = "reports.customers.tile.received";

    /// <summary>Tile: how many payments came in.</summary>
    public const string TilePayments = "reports.customers.tile.payments";

    /// <summary>Tile: the typical payment.</summary>
    public const string TileAveragePayment = "reports.customers.tile.average-payment";

    /// <summary>Tile: money put on their account rather than paid.</summary>
    public const string TileCreditGiven = "reports.customers.tile.credit-given";

    /// <summary>Caption under the biggest payment.</summary>
    public const string CaptionBiggest = "reports.customers.detail.biggest";

    /// <summary>Caption under the money put on their account.</summary>
    public const string CaptionPutOnAccounts = "reports.customers.detail.put-on-accounts";

    /// <summary>Row for all other payments.</summary>
    public const string AllOtherPayments = "reports.customers.row.all-other-payments";

    /// <summary>"{0} payment" — the one-payment footer.</summary>
    public const string TotalPaymentsOne = "reports.customers.total.payments-one";

    /// <summary>"{0} payments" — the footer.</summary>
    public const string TotalPayments = "reports.customers.total.payments";

    /// <summary>Words under the payment history: how to see one person.</summary>
    public const string NoticeChooseCustomer = "reports.customers.notice.choose-customer";

    /// <summary>
    /// Put values into a template, replacing each {Name} token with its value.
    /// </summary>
    public static string Fill(string template, params (string Name, string Value)[] values)
    {
        // The template must not be null. An empty template is allowed and comes back as an empty
        // string whatever values are given.
        ArgumentNullException.ThrowIfNull(template);
        // The values array must not be null. An empty array, or a call with no values at all,
        // returns the template unchanged.
        ArgumentNullException.ThrowIfNull(values);
        // Strings are immutable, so each pass builds a new string. The caller's template is never
        // altered.
        var result = template;
        // Pairs are applied in the order given, and each pass works on the output of the one
        // before. A value that itself contains a token such as "{Amount}" is replaced by a later
        // pair with that name, but not by an earlier one. If the same name appears twice, only the
        // first pair has any effect, because its token is already gone when the second pair is
        // applied. Tokens with no matching pair stay in the result as written, braces included.
        foreach (var (name, value) in values)
        {
            // The match is ordinal, so it is case-sensitive and ignores culture. "{amount}" is not
            // filled by a pair named "Amount". Every occurrence of the token is replaced, not just
            // the first. For example, "{Who} owes {Sum}; {Who} paid" with ("Who", "A") and ("Sum",
            // "12.50") gives "A owes 12.50; A paid". Numbered tokens such as "{0}" in the day,
            // customer and payment footers are filled the same way, using "0" as the name. An
            // empty or null name turns the token into "{}". A null value removes the token rather
            // than inserting text. There is no escape for literal braces: any text that matches
            // "{" + name + "}" is replaced.
            result = result.Replace("{" + name + "}", value, StringComparison.Ordinal);
        }
        // The result may still contain braces, either from unmatched tokens or from the values
        // themselves.
        return result;
    }
}
