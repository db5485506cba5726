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
using TalroVia.Adapters.Hardware.Drawer;
using TalroVia.Adapters.Hardware.Keypad;
using TalroVia.Adapters.Hardware.Printing;
using TalroVia.Application;
using TalroVia.Application.Audit;
using TalroVia.Application.Business;
using TalroVia.Application.Catalog.Images;
using TalroVia.Application.Press.Kiosk;
using TalroVia.Application.Customers;
using TalroVia.Application.Exchange.Csv;
using TalroVia.Application.Exchange.Import;
using TalroVia.Application.Exchange.Mapping;
using TalroVia.Application.Exchange.ProductBundle;
using TalroVia.Application.Horizon;
using TalroVia.Application.Drawer;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Application.Projections;
using TalroVia.Application.Projections.Compat;
using TalroVia.Application.Pricing;
using TalroVia.Application.Promotions;
using TalroVia.Application.Purchasing;
using TalroVia.Application.Reports;
using TalroVia.Application.Receipts;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Services;
using TalroVia.Application.Settings;
using TalroVia.Application.Stock.Counts;
using TalroVia.Application.Stock.FieldEdit;
using TalroVia.Audit.Anomalies;
using TalroVia.Application.Suppliers;
using TalroVia.Application.Tax;
using TalroVia.Application.Branding;
using TalroVia.Application.Backup;
using TalroVia.Application.Updates;
using TalroVia.Backup;
using TalroVia.Core;
using TalroVia.Core.Common;
using TalroVia.Core.Ids;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Catalog.Images;
using TalroVia.Domain.Stock;
using TalroVia.Domain.Lookup;
using TalroVia.Domain.Press;
using TalroVia.Domain.Sync;
using TalroVia.Domain.Sync.Deterministic;
using TalroVia.Adapters.Cloud.Intents;
using TalroVia.Adapters.Cloud.Telemetry;
using TalroVia.Application.Sync.Sweeps;
using TalroVia.Domain.SyncInspection;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Customers.Barcodes;
using TalroVia.Application.Cash;
using TalroVia.Application.Cash.Reports;
using TalroVia.Domain.Drawer;
using TalroVia.Domain.Reporting.Offline;
using TalroVia.Domain.Reports;
using TalroVia.Domain.Payments;
using TalroVia.Domain.ProductLabel;
using TalroVia.Domain.Payments.Cash;
using TalroVia.Domain.Payments.CashfreeUpi;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Sales.PaymentLinks;
using TalroVia.Domain.Sales.Splitting;
using TalroVia.Application.Employees;
using TalroVia.Application.Work;
using TalroVia.Domain.Employees;
using TalroVia.Domain.Employees.Commissions;
using TalroVia.Domain.Scales;
using TalroVia.Domain.Domain.Security;
using TalroVia.Domain.Licensing.Training;
using TalroVia.Domain.Domain.Pricing;
using TalroVia.Domain.Domain.Reporting;
using TalroVia.Domain.Work;
using TalroVia.Domain.Settings;
using TalroVia.Adapters.Payments.PaymentLinks;
using TalroVia.Adapters.Sync.PaymentLinks;
using TalroVia.Adapters.Sync.Transport.Http;
using TalroVia.Adapters.Sync.Intents;
using TalroVia.Adapters.Sync.Telemetry;
using TalroVia.Adapters.Lan;
using TalroVia.Domain.Security;
using TalroVia.Domain.Tax;
using TalroVia.Persistence.Catalog.Memberships;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Customers.Barcodes;
using TalroVia.Persistence.Drawer;
using TalroVia.Persistence.Offline.Reports;
using TalroVia.Persistence.Employees;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Props;
using TalroVia.Persistence.Licensing;
using TalroVia.Persistence.Projections;
using TalroVia.Persistence.Projections.Customers;
using TalroVia.Persistence.Projections.Inventory;
using TalroVia.Persistence.Projections.Sales;
using TalroVia.Persistence.Activation;
using TalroVia.Persistence.Catalog;
using TalroVia.Persistence.Catalog.Images;
using TalroVia.Persistence.Catalog.Lookup;
using TalroVia.Persistence.Horizon;
using TalroVia.Persistence.Operations;
using TalroVia.Persistence.Payments;
using TalroVia.Persistence.Payments.Cash;
using TalroVia.Persistence.Payments.Counter;
using TalroVia.Persistence.Payments.CashfreeUpi;
using TalroVia.Persistence.Payments.PaymentLinks;
using TalroVia.Persistence.Payments.PaymentLinks.Finalization;
using TalroVia.Persistence.Purchasing;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Sync.PaymentLinks;
using TalroVia.Persistence.Exchange.Import;
using TalroVia.Persistence.Exchange.Mapping;
using TalroVia.Persistence.Business;
using TalroVia.Persistence.Business.GstFilingPreference;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Pricing;
using TalroVia.Persistence.Promotions;
using TalroVia.Persistence.Settings;
using TalroVia.Persistence.Sync;
using TalroVia.Persistence.Suppliers;
using TalroVia.Persistence.Tax;
using TalroVia.Persistence.Task22;
using TalroVia.Persistence.Updates;
using TalroVia.Persistence.Sync.Offline;
using TalroVia.Persistence.Sync.Telemetry;
using TalroVia.Presentation;
using TalroVia.Presentation.Banking;
using TalroVia.Presentation.Payments.Cash;
using TalroVia.Presentation.Panels;
using TalroVia.Presentation.Hardware;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Dialogs;
using TalroVia.Presentation.Ea4;
using TalroVia.Presentation.Inventory;
using TalroVia.Presentation.Purchasing;
using TalroVia.Presentation.Printing;
using TalroVia.Presentation.Settings;
using TalroVia.Presentation.Tills;
using TalroVia.Presentation.Utilities;
using TalroVia.Presentation.BarcodeLabels;
using TalroVia.Presentation.Connectivity;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Prepress;
using TalroVia.Presentation.Reports;
using TalroVia.Presentation.Training;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Reporting.Sales;
using TalroVia.Reporting.Template;
using TalroVia.Sync.Compat;
using TalroVia.Sync.Compat.Mapping;
using TalroVia.Sync.Compat.V2;
using TalroVia.Domain.Security.Redaction;
using TalroVia.Domain.Sales.Promotions;
using TalroVia.Application.Press;
using TalroVia.Adapters.Cash;
using TalroVia.Domain.Cash.Cashfree;
using TalroVia.Domain.Cash.Cashfree.Tap;
using TalroVia.Domain.Press.Bootstrap;
using TalroVia.Domain.Press.Capacity;
using TalroVia.Domain.Press.Discounts;
using TalroVia.Domain.Press.Prepress;
using TalroVia.Domain.Press.Routing;
using TalroVia.Presentation.Press.Capacity;
using TalroVia.Presentation.Press;
using TalroVia.Presentation.Press.Prepress;
using TalroVia.Domain.Press.Statuses;
using TalroVia.Domain.Press.PrintingWorkflow;
using TalroVia.Presentation.Press.WorkOrders;
using TalroVia.Presentation.Press.Common;
using TalroVia.Presentation.Press.Kiosk;
using TalroVia.Application.Press.Bootstrap;
using TalroVia.Application.Press.Capacity;
using TalroVia.Application.Press.Common;
using TalroVia.Application.Press.Prepress;
using TalroVia.Application.Press.Routing;
using TalroVia.Application.Press.Statuses;
using TalroVia.Persistence.Press;
using TalroVia.Persistence.Press.Prepress;
using TalroVia.Persistence.Press.Capacity;
using TalroVia.Application.Press.Shared;
using TalroVia.Application.Settings.Models;
using TalroVia.Persistence.Press.Settings;
using TalroVia.Adapters.Press.Printing;
using TalroVia.Presentation.Press.ColourMap;
using TalroVia.Presentation.Notifications;
using TalroVia.Adapters.Printing;
using TalroVia.Application.Press.Printing;
using TalroVia.Domain.Navigation;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Persistence.Projections.Reporting;
using TalroVia.Persistence.Visual;
using TalroVia.Presentation.Ui;
using TalroVia.Presentation.Views.Auth;
using TalroVia.Presentation.Views.CustomerDisplay;
using TalroVia.Presentation.Views.Dialogs;
using TalroVia.Adapters.OfflineReports.Pdf;
using TalroVia.Application.CommandCatalog;
using TalroVia.Printing.Offline.Labels;
using TalroVia.Printing.Offline.Receipts;
using TalroVia.Printing.Offline.Templates;
using TalroVia.Sync.Inventory;
using TalroVia.Presentation.Views.Press;
using ReceiptLayout = TalroVia.Printing.Receipts.ReceiptLayout;
using PrintCustomer = TalroVia.Printing.Receipts.ReceiptCustomer;
using PrintLine = TalroVia.Printing.Receipts.ReceiptLine;
using PrintStore = TalroVia.Printing.Receipts.ReceiptStore;
using TalroVia.Presentation.Views.Sales;
using TalroVia.Printing.Kitchen;
using TalroVia.Printing.Offline.Receipts.QuickLabels;
using TalroVia.Printing.Receipts;
using TalroVia.Application.Employees.Commissions;
using TalroVia.Application.Employees.RateCards;
using TalroVia.Application.Comms;
using TalroVia.Application.Licensing;
using TalroVia.Domain.Comms;
using TalroVia.Domain.Employees.RateCards;
using TalroVia.Presentation.Views.Lan;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Loads a past sale for a return or for correcting an earlier return, then hands the flow the
    /// sale, its returnable quantities and the refund options. A refusal is reported, and nothing
    /// is shown, when the sale is not accepted, has no document, or has been voided.
    /// </summary>
    private async Task ReturnCorrectLast(Guid uid, ReturnFlowViewModel flow)
    {
        var grant = Permissions.BeginActionAs();
        var found = await ReturnableSaleRead.InvokeAsync(grant, uid, CancellationToken.None).ConfigureAwait(true);
        if (found.Verdict is not GuardVerdict.Accepted || found.Result.Document is null)
        {
            // A failed read is reported with the guard's own verdict. A voided sale is reported
            // below as accepted but refused with SaleVoided.
            flow.ReportRefusal(found.Verdict, ReturnVerdict.NotFound, default(Quantity), Money.Zero(BaseCurrency));
            return;
        }

        var document = found.Result.Document;
        if (ReturnDocuments.VoidOf(uid) is not null)
        {
            flow.ReportRefusal(GuardVerdict.Accepted, ReturnVerdict.SaleVoided, default(Quantity), Money.Zero(BaseCurrency));
            return;
        }

        // The chosen customer's balance, plus what this record's correction
        // has already settled to khata.
        var owed = document.Summary.CustomerUid == Guid.Empty
            ? Money.Zero(BaseCurrency)
            : CustomerLedger.BalanceOf(document.Summary.CustomerUid, PartyKind.Customer).Outstanding;
        var correctingUid = flow.CorrectingReturnUid;
        var correctingDocument = correctingUid == Guid.Empty ? null : ReturnDocuments.Find(correctingUid);
        // The settled-to-khata amount is added only for a sale with a customer. A walk-in sale
        // keeps a zero balance.
        if (correctingDocument is not null && document.Summary.CustomerUid != Guid.Empty)
        {
            owed += correctingDocument.SettledToKhata;
        }

        var remaining = found.Result.Remaining;
        // When correcting an earlier return, that return's quantities go back into what remains
        // returnable, so they can be chosen again. For example, 2 units remaining plus 3 from the
        // corrected return gives 5. Lines missing from remaining start at 0. Quantities are in
        // scaled units.
        if (correctingDocument is not null)
        {
            // The result is copied first so the read result is not mutated.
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
        // Passing the correcting return's uid lets the refunded totals leave out that return, so
        // its own refunds do not reduce the caps.
        var alreadyRefunded = ReturnDocuments.RefundedByMethod(uid, correctingUid);
        var cash = CashRefundMethod();
        var storeCredit = StoreCreditRefundMethod();
        var policy = RefundPolicySource.Current;
        var originalMethods = document.Payments.Select(payment => payment.MethodUid).ToHashSet();
        // Cash is always the first rail, uncapped here with cap 0. It is flagged as original only
        // when a cash method exists and was used to pay.
        var methods = new List<RefundRailMethod>(1)
        {
            new(cash.Uid, cash.Name, Symbol.Money, true, 0, cash.Uid != Guid.Empty && originalMethods.Contains(cash.Uid)),
        };
        foreach (var method in paymentMethods)
        {
            if (method.BehaviourClass != PaymentBehaviourClass.External)
            {
                continue;
            }

            // A method that is no longer selectable is still offered when this sale was paid with
            // it, so a refund can go back the way it came.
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

        var defaultMode = RefundMode.SplitAccount;
        var defaultMethodUid = Guid.Empty;
        // Only the first entry of paidWith decides the default. An external first payment selects
        // refund to original methods on that method. Otherwise the default is a split to the
        // account with no method.
        var paid = paidWith.FirstOrDefault();
        if (paid.Method.Class == PaymentBehaviourClass.External)
        {
            defaultMode = RefundMode.OriginalMethods;
            defaultMethodUid = paid.Method.Uid;
        }
        // Payment method names are shown once each, in ordinal order of first appearance. Empty
        // names are dropped.
        var methodNames = string.Join(", ", document.Payments.Select(payment => payment.MethodName).Where(name => name.Length > 0).Distinct(StringComparer.Ordinal));
        var parties = new ReturnRefundOptions(
            (mode, method, resolver) => ComputeRefundPlan(owed, mode, method, resolver),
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
        // Preselection runs after ShowSale, so it applies to the lines just shown. It restores the
        // corrected return's lines, quantities and reasons.
        if (correctingDocument is not null)
        {
            flow.Preselect(
                correctingDocument.Lines
                    .Select(each => (each.SaleLineUid, each.Quantity.ScaledUnits, each.Reason))
                    .ToList());
        }
    }

    /// <summary>
    /// Builds the chat links from the phone number and returns false when either the native or the
    /// web link cannot be formed. In that case nothing is launched.
    /// </summary>
    private async Task<bool> TryOpenWhatsAppAsync(string phone, string message)
    {
        if (!SupportLink.TryWhatsAppUris(phone, out var nativeUri, out var webUri) || nativeUri is null || webUri is null)
        {
            return false;
        }

        var launcher = new AvaloniaExternalLauncher(() => MainWindow());
        var escapedMessage = Uri.EscapeDataString(message);
        // The native link already carries a query, so the text is appended with "&". The web link
        // below takes "?". The message is escaped once and reused for both. The web link is tried
        // only when the native launch reports failure.
        if (await launcher.LaunchAsync(new Uri(nativeUri.AbsoluteUri + "&text=" + escapedMessage, UriKind.Absolute)).ConfigureAwait(true))
        {
            return true;
        }

        return await launcher.LaunchAsync(new Uri(webUri.AbsoluteUri + "?text=" + escapedMessage, UriKind.Absolute)).ConfigureAwait(true);
    }

    /// <summary>
    /// This is async void, so any exception escaping it would reach the dispatcher unobserved. That
    /// is why the whole body sits inside the try. The method is a fire-and-forget refresh of the
    /// logo on a customer display model.
    /// </summary>
    private async void StreamCustomerDisplayLogoAsync(CustomerDisplayViewModel model)
    {
        try
        {
            SettingScopeContext? scope = customerDisplayScope;
            string chosen = scope.HasValue
                ? Settings.Effective(SettingsCatalog.CustomerDisplayLogoImage, scope.Value).Value
                : string.Empty;
            // Skips the reload only when the same model already shows the same non-empty chosen
            // image. An empty choice always reloads, so a cleared setting still reaches the
            // display.
            if (chosen.Length > 0 && ReferenceEquals(model, customerDisplayLogoShown) && string.Equals(chosen, customerDisplayLogoApplied, StringComparison.Ordinal))
            {
                return;
            }

            // Resolving the bytes runs off the UI thread. ConfigureAwait(true) brings the
            // continuation back, so SetLogo and the cache fields are touched on the original
            // context.
            ReadOnlyMemory<byte> bytes = await Task.Run(() => CustomerDisplaySlideLogo.ResolveEffectiveBytes(Settings)).ConfigureAwait(true);
            model.SetLogo(bytes);
            // The cache fields are recorded only after SetLogo succeeds. A failed load leaves them
            // unchanged, so the next call retries.
            customerDisplayLogoShown = model;
            customerDisplayLogoApplied = chosen;
        }
        catch (Exception)
        {
            // A logo is cosmetic; never let it break the display.
        }
    }
}
