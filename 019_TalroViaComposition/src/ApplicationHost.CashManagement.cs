using TalroVia.Application.Settings;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>The till: open a session with a float, cash in and out with a reason, count and close it.</summary>
    private CashManagementView ComposeCashManagement()
    {
        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        var screen = new CashManagementViewModel(InterfaceLanguages, FormatterNow(), Sessions, Cash,
            register => RegisterSessions.OpenFor(register), Permissions, Permissions, RegisterUidOrEmpty, SessionBlindCount,
            CashInReasons, CashOutReasons, ReceiptSpooler, ShopNameForCash, BusinessTodayForCash, BusinessCalendar,
            CashWeekFirstDay, UserChoices, RegisterChoices, Sessions.Close.InvokeAsync,
            () => Settings.Effective(SettingsCatalog.InvoiceSaveFolder, scope).Value, BaseCurrency,
            CashDenominations.Parse(Settings.Effective(SettingsCatalog.DrawerCountNotes, scope).Value, BaseCurrency),
            CashDenominations.Parse(Settings.Effective(SettingsCatalog.DrawerCountCoins, scope).Value, BaseCurrency));
        // The approval router finds the till's reason prompts through this field while the page is on view.
        cashScreen = screen;
        _ = screen.RefreshAsync();
        return new CashManagementView(screen);
    }
}
