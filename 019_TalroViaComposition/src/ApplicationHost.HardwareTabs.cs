using System.Globalization;
using System.Security.Principal;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Adapters.Hardware.Queue;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Persistence;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Engine;
using TalroVia.Presentation;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Reporting;
using TalroVia.Sync;

namespace TalroVia.Composition;

// Another version's Hardware-page tab wiring (moved from ApplicationHost.22.cs): nothing calls it, and it needs Hardware page
// members this Presentation does not have (HardwarePageView.SetLabelPrinterTab/SetCustomerDisplayTab take their place).
public sealed partial class ApplicationHost
{
    /// <summary>Adds the label printer's tab to the Hardware page's <see cref="HardwarePageViewModel"/>.</summary>
    private void AttachSetupLabelPrinterTab(
        TalroVia.Presentation.Setup.HardwarePageViewModel page,
        TalroVia.Presentation.Setup.HardwarePageView view,
        System.Func<TalroVia.Application.Security.UserActor> actor)
    {
        // The tab is built inside a load step, not now. The delegate it returns is handed back to
        // the page as the tab's refresh.
        page.AddLoadStep(() =>
        {
            var tab = new TalroVia.Presentation.Setup.LabelPrinterTabViewModel(
                this.Settings,
                actor,
                () => page.SelectedAssignedPrinter,
                page.WriteTestDataAsync,
                this.InterfaceLanguages,
                this.Notifier);

            // The paper-width bindings are taken with the null-forgiving operator. The view's
            // three paper-width selectors must have their PaperWidth set before this step runs.
            tab.BindPaperDefaults(
                view.ReceiptPaperWidth.PaperWidth!,
                view.LabelPaperWidth.PaperWidth!,
                view.InvoicePaperWidth.PaperWidth!);
            view.LabelPrinter.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItem))
                {
                    tab.OnSelectedLabelPrinterChanged();
                }
            };
            view.InvoicePrinter.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItem))
                {
                    tab.OnSelectedInvoicePrinterChanged();
                }
            };
            tab.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(TalroVia.Presentation.Setup.LabelPrinterTabViewModel.UsePrinterDefaults):
                        page.SeedLabelPrinterForcedChrome();
                        break;
                    case nameof(TalroVia.Presentation.Setup.LabelPrinterTabViewModel.IsBusinessPrinterSelected):
                        page.SyncChromeForTab(HardwarePageView.LabelPrinterTab);
                        break;
                    case nameof(TalroVia.Presentation.Setup.LabelPrinterTabViewModel.IsDirty):
                        page.SyncLabelPrinterEnabled();
                        break;
                }
            };

            view.LabelPrinterInner.DataContext = tab;
            // After wiring the label printer tab this syncs the customer-display tab's chrome, not
            // the label printer's own.
            page.SyncChromeForTab(HardwarePageView.CustomerDisplayTab);
            return tab.Refresh;
        });
    }

    /// <summary>Adds the customer display's tab to the Hardware page.</summary>
    private void AttachSetupCustomerDisplayTab(
        TalroVia.Presentation.Setup.HardwarePageViewModel page,
        TalroVia.Presentation.Setup.HardwarePageView view,
        System.Func<TalroVia.Application.Security.UserActor> actor,
        TalroVia.Application.Settings.SettingScopeContext context)
    {
        // Resolved and checked before the load step is queued, so a missing resolver fails here at
        // composition rather than later on page load.
        var language = this.customerDisplayLanguage
            ?? throw new InvalidOperationException(
                "The customer display's language resolver is built at construction.");
        page.AddLoadStep(() =>
        {
            var tab = new TalroVia.Presentation.Setup.CustomerDisplayTabViewModel(
                this.Settings,
                context,
                () => page.SelectedAssignedPrinter,
                this.CustomerDisplayPeerAddress,
                this.InterfaceLanguages,
                this.Notifier,
                this.InputRecovery);

            // The promotion spec is registered on every run of this load step.
            this.InputRecovery.Register(InputRecoverySpecs.CustomerDisplayPromotion(
                page.IsCustomerDisplayBeingConfigured,
                page.StateTargetsThisDevice,
                page.UnBlock,
                page.RestorePendingRegisterValue,
                this.InterfaceLanguages));
            view.CustomerDisplay.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(TalroVia.Presentation.Setup.CustomerDisplayTabViewModel.UseHospitalityMode):
                        page.SeedCustomerDisplayForcedChrome();
                        break;
                    case nameof(TalroVia.Presentation.Setup.CustomerDisplayTabViewModel.Language):
                        tab.RetranslateStatusIfIdle();
                        page.SeedCustomerDisplayForcedChrome();
                        page.SyncChromeForTab(HardwarePageView.CustomerDisplayTab);
                        break;
                    case nameof(TalroVia.Presentation.Setup.CustomerDisplayTabViewModel.IsBusinessPrinterSelected):
                        page.SyncChromeForTab(HardwarePageView.CustomerDisplayTab);
                        break;
                }
            };

            view.CustomerDisplayInner.DataContext = tab;
            // The first synced tab depends on the workstation: the customer display when it may
            // receive, otherwise messages.
            page.SyncChromeForTab(this.WorkStationMayReceive
                ? HardwarePageView.CustomerDisplayTab
                : HardwarePageView.MessagesTab);
            return tab.Refresh;
        });
    }
}
