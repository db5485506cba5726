/*
 * Three private helpers of the application host. The first reads a sale for a return or for the
 * correction of an earlier return. If the read is not refused, it adjusts the customer balance and
 * returnable quantities for the return being corrected, builds the refund rails and defaults, and
 * hands them to the return flow. The second opens WhatsApp with a prefilled message, trying the
 * native link before the web link. The third decodes the customer display logo from settings and
 * caches which model and value were last applied so repeats are skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Application;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Application.Backup;
using TalroVia.Application.Updates;
using TalroVia.Core;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Adapters.Lan;
using TalroVia.Domain.Security;
using TalroVia.Domain.Tax;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Licensing;
using TalroVia.Persistence.Payments;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Application.Licensing;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Returns early after ReportRefusal when the sale cannot be read or has been voided; otherwise
    /// it ends with ShowSale and, when correcting, Preselect.
    /// </summary>
    private async Task ReturnCorrectLast(Guid uid, ReturnFlowViewModel flow)
    {
        // The same grant serves the sale read and the return-window facts later on.
        var grant = Permissions.BeginActionAs();
        var found = await ReturnableSaleRead.InvokeAsync(grant, uid, CancellationToken.None).ConfigureAwait(true);
        // A refused read and a read with no document are both reported as UnknownSale, with a zero
        // quantity and zero money in the base currency.
        if (found.Verdict is not GuardVerdict.Executed || found.Result.Document is null)
        {
            flow.ReportRefusal(found.Verdict, ReturnVerdict.UnknownSale, default(Quantity), Money.Zero(BaseCurrency));
            return;
        }

        var document = found.Result.Document;
        // The read itself succeeded here, so the refusal carries Executed and only the return
        // verdict explains the block.
        if (ReturnDocuments.VoidOf(uid) is not null)
        {
            flow.ReportRefusal(GuardVerdict.Executed, ReturnVerdict.SaleVoided, default(Quantity), Money.Zero(BaseCurrency));
            return;
        }

        // The chosen customer's balance, plus what this record's correction
        // has already settled to khata.
        var owed = document.Summary.CustomerUid == Guid.Empty
            ? Money.Zero(BaseCurrency)
            : CustomerLedger.BalanceOf(document.Summary.CustomerUid, PartyKind.Customer).Outstanding;
        // Guid.Empty means a new return; a uid that Find cannot resolve is also handled as a new
        // return.
        var correctingUid = flow.CorrectingReturnUid;
        var correctingDocument = correctingUid == Guid.Empty ? null : ReturnDocuments.Find(correctingUid);
        if (correctingDocument is not null && document.Summary.CustomerUid != Guid.Empty)
        {
            // Only a sale with a customer has a khata balance to restore.
            owed += correctingDocument.SettledToKhata;
        }

        var remaining = found.Result.Remaining;
        if (correctingDocument is not null)
        {
            // The copy leaves found.Result.Remaining untouched. Each line of the corrected return
            // is added back, so a line with 2 units left whose earlier return took 3 shows 5
            // again; a line missing from remaining starts at 0.
            var restored = new Dictionary<Guid, long>(remaining);
            foreach (var correctedLine in correctingDocument.Lines)
            {
                restored[correctedLine.SaleLineUid] = restored.GetValueOrDefault(correctedLine.SaleLineUid) + correctedLine.Quantity.ScaledUnits;
            }

            remaining = restored;
        }

        // The refund rails: cash always; an external method when it is
        // currently selectable or was used to pay for this sale.
        var paymentMethods = PaymentMethods.List();
        var offered = RefundMethods();
        var paidWith = RefundPlan.PaidWith(document.Payments, offered);
        var alreadyRefunded = ReturnDocuments.RefundedByMethod(uid, correctingUid);
        var cash = CashRefundMethod();
        var storeCredit = StoreCreditRefundMethod();
        var policy = RefundPolicySource.Current;
        var originalMethods = document.Payments.Select(payment => payment.MethodUid).ToHashSet();
        // Cash is always the first rail. It is marked as the cash rail with a cap of 0, and as an
        // original method only when its uid is set and it paid for this sale.
        var methods = new List<RefundRailMethod>(1)
        {
            new(cash.Uid, cash.Name, Symbol.Money, true, 0, cash.Uid != Guid.Empty && originalMethods.Contains(cash.Uid)),
        };
        foreach (var method in paymentMethods)
        {
            // Card and bank methods settle outside the till as well, so they are external rails too.
            if (method.BehaviourClass is not (PaymentBehaviourClass.External or PaymentBehaviourClass.BankCard or PaymentBehaviourClass.CardWithDelay))
            {
                continue;
            }

            // A method that can no longer be picked still appears when it paid for this sale, so
            // the refund can go back the way the money came.
            if (!method.IsSelectable && !originalMethods.Contains(method.Uid))
            {
                continue;
            }

            methods.Add(new RefundRailMethod(
                method.Uid,
                PaymentMethodNaming.NameOf(method),
                PaymentViewModel.IconFor(method),
                false,
                RefundPlan.RemainingCap(method.Uid, paidWith, alreadyRefunded),
                originalMethods.Contains(method.Uid)));
        }

        var defaultMode = RefundMode.Cash;
        var defaultMethodUid = Guid.Empty;
        // Only the first entry of paidWith decides the default. An external first payment selects
        // refund to the original method on that method. Otherwise the default settles the
        // account first and pays the rest in cash, with no method.
        var paid = paidWith.FirstOrDefault();
        if (paid.Method.Class is PaymentBehaviourClass.External or PaymentBehaviourClass.BankCard or PaymentBehaviourClass.CardWithDelay)
        {
            defaultMode = RefundMode.OriginalMethod;
            defaultMethodUid = paid.Method.Uid;
        }
        // Builds the label of payment methods, such as "Cash, Card". Empty names are dropped and
        // duplicates are removed by ordinal comparison.
        var methodNames = string.Join(", ", document.Payments.Select(payment => payment.MethodName).Where(name => name.Length > 0).Distinct(StringComparer.Ordinal));
        // The planner lambda captures owed, paidWith and alreadyRefunded as computed above. Every
        // re-plan for a new total, mode or target therefore uses this snapshot.
        var parties = new ReturnRefundOptions(
            (total, mode, target) => PlanRefund(total, mode, target, owed, paidWith, alreadyRefunded, cash, storeCredit, offered),
            methods,
            storeCredit?.Name ?? string.Empty,
            document.Summary.CustomerUid != Guid.Empty,
            document.Summary.CustomerName,
            methodNames,
            defaultMode,
            defaultMethodUid,
            policy.AllowMoneyBack,
            policy.AllowStoreCredit,
            document.Summary.CustomerUid != Guid.Empty && CustomerPhoneOf(document.Summary.CustomerUid).Length > 0,
            policy.DefaultExpiry.Kind,
            BusinessCalendar().DayOf(Clock.Effective),
            ReturnWindowFactsToShow(grant, document, correctingDocument is not null));
        flow.ShowSale(document, remaining, parties);
        // Preselect runs after ShowSale so the corrected return's lines, quantities and reasons
        // land on the sale just shown.
        if (correctingDocument is not null)
        {
            flow.Preselect(
                correctingDocument.Lines
                    .Select(each => (each.SaleLineUid, each.Quantity.ScaledUnits, each.Reason))
                    .ToList());
        }
    }

    private async Task<bool> TryOpenWhatsAppAsync(string phone, string message)
    {
        // Fails without launching anything unless both the native and the web link can be built.
        if (!SupportLink.TryWhatsAppUris(phone, out var nativeUri, out var webUri) || nativeUri is null || webUri is null)
        {
            return false;
        }

        // The main window is resolved through a delegate when the launcher needs it, not captured
        // now.
        var launcher = new AvaloniaExternalLauncher(() => MainWindow());
        var escapedMessage = Uri.EscapeDataString(message);
        // The native link already carries a query, so the text is appended with an ampersand; the
        // web link starts its query with a question mark.
        if (await launcher.LaunchAsync(new Uri(nativeUri.AbsoluteUri + "&text=" + escapedMessage, UriKind.Absolute)).ConfigureAwait(true))
        {
            return true;
        }

        return await launcher.LaunchAsync(new Uri(webUri.AbsoluteUri + "?text=" + escapedMessage, UriKind.Absolute)).ConfigureAwait(true);
    }

    /// <summary>
    /// Async void, so the whole body sits inside a try whose catch swallows every exception and
    /// none reaches the caller.
    /// </summary>
    private async void StreamCustomerDisplayLogoAsync(CustomerDisplayViewModel model)
    {
        try
        {
            // With no display scope the chosen logo is the empty string.
            SettingScopeContext? scope = customerDisplayScope;
            string chosen = scope.HasValue
                ? Settings.Effective(SettingsCatalog.CustomerDisplayLogoImage, scope.Value).Value
                : string.Empty;
            // Skipped only when this same model already shows this same non-empty value; an empty
            // setting is re-applied on every call.
            if (chosen.Length > 0 && ReferenceEquals(model, customerDisplayLogoShown) && string.Equals(chosen, customerDisplayLogoApplied, StringComparison.Ordinal))
            {
                return;
            }

            // The setting keeps the logo as base-64 text; decoding it runs off the UI thread. ConfigureAwait(true) brings the
            // continuation back, so SetLogo and the cache fields are touched on the original
            // context.
            ReadOnlyMemory<byte> bytes = await Task.Run(() => (ReadOnlyMemory<byte>)Convert.FromBase64String(chosen)).ConfigureAwait(true);
            // The cache fields are written only after SetLogo returns. A failed decode leaves them
            // unchanged, so the next call tries again.
            model.SetLogo(bytes);
            customerDisplayLogoShown = model;
            customerDisplayLogoApplied = chosen;
        }
        catch (Exception)
        {
            // A logo is cosmetic; never let it break the display.
        }
    }
}
