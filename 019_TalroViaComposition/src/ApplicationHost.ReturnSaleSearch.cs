/*
 * Turns a return clerk's search term into sales shown on the return flow, or into a refusal
 * message. Lookups run in a fixed order, and the first one that applies ends the call: recent
 * sales for a blank term, then a scanned receipt, a text search, a day, a customer, a product, and
 * finally a collapsed repeated scan. Once a day, customer or product is recognised, the call hands
 * off to ShowSalesAsync and returns, whether or not sales are found. Every search runs as the
 * single actor taken at the start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Search;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Looks up the sales a return can be raised against. An empty term lists the latest sales;
    /// otherwise a scanned receipt code, a day, a customer, a product and a collapsed repeated
    /// scan are tried in turn, depending on the chosen find mode.
    /// </summary>
    private async Task FindReturnSalesAsync(ReturnFlowViewModel flow, string? term, ReturnFindMode mode)
    {
        // A null term becomes empty, and trimming makes a whitespace-only term count as blank too,
        // so it lists recent sales.
        var query = (term ?? string.Empty).Trim();
        // This one actor is reused for every search below, so all lookups in a call are checked
        // against the same permission context.
        var actor = Permissions.BeginActionAs();

        if (query.Length == 0)
        {
            // A blank term asks for up to 5 sales, with no filters, no text and
            // SaleTextFields.None, sorted on date.
            var recent = await SaleSearch.InvokeAsync(
                actor,
                new SaleSearch("", null, null, null, null, null, null, null, 5, "", SaleTextFields.None, 0, SaleSortColumn.Date, true, null, null, null, null),
                CancellationToken.None).ConfigureAwait(true);
            if (recent.Verdict != GuardVerdict.Executed)
            {
                flow.ReportSearchRefusal(SalesReturnStringKeys.NotPermitted);
                return;
            }
            // A null match list is swapped for an empty array, so the flow always receives a list.
            flow.ShowMatches(recent.Result.Matches ?? Array.Empty<SaleSummary>(), recent.Result.NarrowedToOwn, query);
            return;
        }

        // A null result means the term is not a scanned receipt code, and the text search below
        // handles it. A value means it was read as a receipt, and that path always returns.
        var verification = ScannedReceiptVerdict(query);
        if (verification.HasValue)
        {
            var scanned = verification.GetValueOrDefault();
            if (scanned.Verdict != ReceiptQrVerdict.Verified)
            {
                // OtherBusiness and MacFailed have their own messages. Any other verdict that is
                // not Verified shows the malformed-scan message.
                ResourceKey refusal = scanned.Verdict switch
                {
                    ReceiptQrVerdict.OtherBusiness => SalesReturnStringKeys.ScanOtherBusiness,
                    ReceiptQrVerdict.MacFailed => SalesReturnStringKeys.ScanNotVerified,
                    _ => SalesReturnStringKeys.ScanMalformed,
                };
                flow.ReportSearchRefusal(refusal);
                return;
            }

            // A verified payload's business number fills the first SaleSearch argument, with up to
            // 10 results. The raw scanned text is passed on as the displayed term.
            var businessNumber = scanned.Payload?.BusinessNumber ?? string.Empty;
            await ShowSalesAsync(
                flow,
                actor,
                new SaleSearch(businessNumber, null, null, null, null, null, null, null, 10, "", SaleTextFields.None, 0, SaleSortColumn.Date, true, null, null, null, null),
                query).ConfigureAwait(true);
            return;
        }

        // Code searches only the sale number, and Title only the customer. Everything, and any
        // other mode, searches number, customer, product and SKU together.
        var fields = mode switch
        {
            ReturnFindMode.Code => SaleTextFields.Number,
            ReturnFindMode.Title => SaleTextFields.Customer,
            _ => SaleTextFields.Number | SaleTextFields.Customer | SaleTextFields.Product | SaleTextFields.Sku,
        };

        var outcome = await SaleSearch.InvokeAsync(
            actor,
            new SaleSearch("", null, null, null, null, null, null, null, 10, query, fields, 0, SaleSortColumn.Date, true, null, null, null, null),
            CancellationToken.None).ConfigureAwait(true);
        // A refused search refuses every later one too, so the refusal is reported at once.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            flow.ReportSearchRefusal(SalesReturnStringKeys.NotPermitted);
            return;
        }
        // The flag is saved now because the Code retry below overwrites outcome. The |= then keeps
        // a flag raised by either search.
        var outsideHistoryWindow = outcome.Result.OutsideHistoryWindow;

        var firstMatches = outcome.Result.Matches;
        // In Code mode, a term that matches no sale number is retried against customer names. For
        // example, a name typed while in Code mode can still find its sales.
        if ((firstMatches == null || firstMatches.Count == 0) && mode == ReturnFindMode.Code)
        {
            outcome = await SaleSearch.InvokeAsync(
                actor,
                new SaleSearch("", null, null, null, null, null, null, null, 10, query, SaleTextFields.Customer, 0, SaleSortColumn.Date, true, null, null, null, null),
                CancellationToken.None).ConfigureAwait(true);
            outsideHistoryWindow |= outcome.Result.OutsideHistoryWindow;
        }

        // These are the matches from whichever text search ran last: the first one, or the Code
        // retry.
        var matches = outcome.Result.Matches;
        if (matches != null && matches.Count > 0)
        {
            flow.ShowMatches(matches, outcome.Result.NarrowedToOwn, query);
            return;
        }

        if (mode == ReturnFindMode.Everything)
        {
            // A date is only tried after the text search in Everything mode found nothing, so text that
            // merely looks like a date can still match a receipt.
            var days = ReturnSearchDay.Parse(query);
            // A parsed day gives a from/to range, which fills the third and fourth SaleSearch
            // arguments with no text.
            if (days.HasValue)
            {
                var (from, to) = days.GetValueOrDefault();
                await ShowSalesAsync(
                    flow,
                    actor,
                    new SaleSearch("", null, from, to, null, null, null, null, 10, "", SaleTextFields.None, 0, SaleSortColumn.Date, true, null, null, null, null),
                    query).ConfigureAwait(true);
                return;
            }
        }

        if (mode != ReturnFindMode.Code)
        {
            // Code mode skips the customer step. Only the first customer returned is used, and its
            // Uid fills the second SaleSearch argument.
            var customers = FindCountertopCustomers(query, 1);
            if (customers != null && customers.Count > 0)
            {
                await ShowSalesAsync(
                    flow,
                    actor,
                    new SaleSearch("", customers[0].Uid, null, null, null, null, null, null, 10, "", SaleTextFields.None, 0, SaleSortColumn.Date, true, null, null, null, null),
                    query).ConfigureAwait(true);
                return;
            }
        }

        if (mode != ReturnFindMode.Title)
        {
            // Title mode skips the product step. The lookup runs in barcode mode with the term as
            // typed.
            var products = await ProductSearch.InvokeAsync(
                actor,
                new ProductSearchRequest(query, false, 1, ProductSearchMode.Barcode, false, default(CustomerGroupDiscount), ProductSearchScope.All, null, false, false, null, null),
                CancellationToken.None).ConfigureAwait(true);

            // If the GTIN forms are ambiguous, the product step is skipped and the search moves on
            // to the repeated-scan check.
            if (!products.Result.GtinFormsAmbiguous)
            {
                var hits = products.Result.Hits;
                // A product is used when there is exactly one hit, or when the first of several is
                // an Exact match. Two hits where the first is not Exact are skipped.
                if (hits != null && hits.Count > 0
                    && (hits.Count == 1 || hits[0].MatchTier == SearchMatchTier.Exact))
                {
                    await ShowSalesAsync(
                        flow,
                        actor,
                        new SaleSearch("", null, null, null, null, null, hits[0].Uid, null, 10, "", SaleTextFields.None, 0, SaleSortColumn.Date, true, null, null, null, null),
                        query).ConfigureAwait(true);
                    return;
                }
            }
        }

        // The collapsed code is searched with the same fields as the first text search. Matches
        // are shown under the collapsed text rather than the raw query.
        if (mode != ReturnFindMode.Title && RepeatedScanCode.TryCollapse(query, out var collapsed))
        {
            var collapsedOutcome = await SaleSearch.InvokeAsync(
                actor,
                new SaleSearch("", null, null, null, null, null, null, null, 10, collapsed, fields, 0, SaleSortColumn.Date, true, null, null, null, null),
                CancellationToken.None).ConfigureAwait(true);
            var collapsedMatches = collapsedOutcome.Result.Matches;
            if (collapsedMatches != null && collapsedMatches.Count > 0)
            {
                flow.ShowMatches(collapsedMatches, collapsedOutcome.Result.NarrowedToOwn, collapsed);
                return;
            }
        }

        // The history-window message is reported only when no step found anything and a text
        // search flagged sales outside the window.
        if (outsideHistoryWindow)
        {
            flow.ReportSearchRefusal(SalesReturnStringKeys.OutsideHistoryWindow);
            return;
        }

        // If nothing matched, an empty list is shown with narrowedToOwn false and the original
        // term.
        flow.ShowMatches(Array.Empty<SaleSummary>(), false, query);
    }
}
