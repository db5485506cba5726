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

// The Hardware page's customer display and label printer tabs: each tab's view model is added to the page as a section
// (its own edits, save and discard) and its view is handed to the page's host for the tab.
public sealed partial class ApplicationHost
{
    /// <summary>Adds the label printer's tab to the Hardware page: the printer label runs go to, its language and resolution,
    /// and a test label.</summary>
    private void AttachSetupLabelPrinterTab(
        TalroVia.Presentation.Setup.HardwarePageViewModel page,
        TalroVia.Presentation.Setup.HardwarePageView view)
    {
        var tab = new LabelPrinterTabViewModel(
            this.InterfaceLanguages,
            this.Printers,
            this.DeviceOrdinal,
            this.ConfigurePrinter,
            this.TestPrint,
            () => this.Permissions.UserUid is not null ? this.Permissions.BeginActionAs() : null,
            key => this.Permissions.Has(key),
            (dotsPerInch, token) => this.ComposeLabelTestLabelAsync(dotsPerInch, token)!,
            page.StartAddingPrinter);
        page.AddSection(tab);
        view.SetLabelPrinterTab(new TalroVia.Presentation.Views.LabelPrinterTabView(tab));
    }

    /// <summary>Adds the customer display's tab to the Hardware page.</summary>
    private void AttachSetupCustomerDisplayTab(
        TalroVia.Presentation.Setup.HardwarePageViewModel page,
        TalroVia.Presentation.Setup.HardwarePageView view,
        TalroVia.Application.Settings.SettingScopeContext context)
    {
        // Resolved and checked before the tab is built, so a missing resolver fails here at
        // composition rather than later on page load.
        var language = this.customerDisplayLanguage
            ?? throw new InvalidOperationException(
                "The customer display's language resolver is built at construction.");
        var tab = new TalroVia.Presentation.CustomerDisplay.CustomerDisplayTabViewModel(
            this.InterfaceLanguages,
            this.Settings,
            this.SettingsAdministration,
            context,
            () => this.Permissions.BeginActionAs(),
            () => BusinessTypes.Parse(this.BusinessProfiles.Read()?.Sector),
            this.ListCustomerDisplayMonitors,
            this.ShowCustomerDisplayTest,
            () => this.PrintedBusinessNameOf(this.BusinessProfiles.Read()),
            this.FormatterNow,
            this.BaseCurrency,
            language,
            page.RegisterSectionSetting,
            () => this.Permissions.Has(TalroVia.Application.Security.Permissions.SettingsHardware),
            () => this.Clock.Effective,
            this.CustomerDisplayLogoBytes(this.InterfaceLanguages.Language.Value));
        page.AddSection(tab);
        view.SetCustomerDisplayTab(new TalroVia.Presentation.CustomerDisplay.CustomerDisplayTabView(tab));
    }
}
