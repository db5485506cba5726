/// <summary>
/// <see cref="SetupChecklistRow"/>'s words — an optional page's own name, why a shop might
/// want it, where it lives, and the step's final line. One table, by enum key, so that
/// renaming a row cannot leave its words behind; and so there is no separate copy in the
/// summary dialog and the Setup checklist that could drift apart.
/// </summary>
namespace TalroVia.Presentation.Setup;

using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Localisation;
using FluentIcons.Common;

/// <summary>
/// Holds the words for one checklist row as resource keys plus a FluentIcons glyph. Label, Why,
/// Opens, Action and Done are required for every row. Choice and DoneChoice default to null, and a
/// caller tells a Radio step from a plain nav row by whether Choice is set. In the table, only
/// OpeningBalances, Devices and SecondComputer supply both Choice and DoneChoice. Done is the row's
/// finished line, while DoneChoice replaces the Choice phrase once that choice has been made.
/// </summary>
public sealed record SetupChecklistReviewWords(
    Symbol Glyph,
    ResourceKey Label,
    ResourceKey Why,
    ResourceKey Opens,
    ResourceKey Action,
    ResourceKey Done,

    /// <summary>
    /// The one choice page that belongs to the step itself — "how" it is asked: a Radio,
    /// not a nav row. Null for a step with no choice to make (Returns, Permissions,
    /// Approvals, Backup): those are straight rows to their page. Opening's "make this
    /// the default", Devices and the second-computer fork are the ones that ask.
    /// </summary>
    ResourceKey? Choice = null,

    /// <summary>The action's phrase once it has been taken.</summary>
    ResourceKey? DoneChoice = null)
{
    /// <summary>
    /// There is one entry per row, 19 in all, built once when the type is first used and not
    /// changed afterwards. Entries are written through the indexer, so a row listed twice keeps its
    /// last entry without any error. A row with no entry here gets no words from For.
    /// </summary>
    private static readonly Dictionary<SetupChecklistRow, SetupChecklistReviewWords> Table = new()
    {
        [SetupChecklistRow.Returns] = new(Symbol.ArrowUndo,
            SetupChecklistStringKeys.LabelReturns,
            SetupChecklistStringKeys.WhyReturns,
            SetupChecklistStringKeys.OpensReturns,
            SetupChecklistStringKeys.ActionReturns,
            SetupChecklistStringKeys.DoneReturns),

        [SetupChecklistRow.StaffPermissions] = new(Symbol.ShieldKeyhole,
            SetupChecklistStringKeys.LabelPermissions,
            SetupChecklistStringKeys.WhyPermissions,
            SetupChecklistStringKeys.OpensPermissions,
            SetupChecklistStringKeys.ActionPermissions,
            SetupChecklistStringKeys.DonePermissions),

        [SetupChecklistRow.Approvals] = new(Symbol.KeyMultiple,
            SetupChecklistStringKeys.LabelApprovals,
            SetupChecklistStringKeys.WhyApprovals,
            SetupChecklistStringKeys.OpensApprovals,
            SetupChecklistStringKeys.ActionApprovals,
            SetupChecklistStringKeys.DoneApprovals),

        [SetupChecklistRow.Backup] = new(Symbol.Shield,
            SetupChecklistStringKeys.LabelBackup,
            SetupChecklistStringKeys.WhyBackup,
            SetupChecklistStringKeys.OpensBackup,
            SetupChecklistStringKeys.ActionBackup,
            SetupChecklistStringKeys.DoneBackup),

        [SetupChecklistRow.BackupLocation] = new(Symbol.ArrowExport,
            SetupChecklistStringKeys.LabelBackupLocation,
            SetupChecklistStringKeys.WhyBackupLocation,
            SetupChecklistStringKeys.OpensBackupLocation,
            SetupChecklistStringKeys.ActionBackupLocation,
            SetupChecklistStringKeys.DoneBackupLocation),

        [SetupChecklistRow.TaxNumbers] = new(Symbol.Bookmark,
            SetupChecklistStringKeys.LabelTaxNumbers,
            SetupChecklistStringKeys.WhyTaxNumbers,
            SetupChecklistStringKeys.OpensTaxNumbers,
            SetupChecklistStringKeys.ActionTaxNumbers,
            SetupChecklistStringKeys.DoneTaxNumbers),

        [SetupChecklistRow.PointOfSaleRules] = new(Symbol.LockClosed,
            SetupChecklistStringKeys.LabelPosRules,
            SetupChecklistStringKeys.WhyPosRules,
            SetupChecklistStringKeys.OpensPosRules,
            SetupChecklistStringKeys.ActionPosRules,
            SetupChecklistStringKeys.DonePosRules),

        [SetupChecklistRow.CreditSales] = new(Symbol.PersonMoney,
            SetupChecklistStringKeys.LabelCredit,
            SetupChecklistStringKeys.WhyCredit,
            SetupChecklistStringKeys.OpensCredit,
            SetupChecklistStringKeys.ActionCredit,
            SetupChecklistStringKeys.DoneCredit),

        [SetupChecklistRow.OpeningBalances] = new(Symbol.CalendarClock,
            SetupChecklistStringKeys.LabelOpening,
            SetupChecklistStringKeys.WhyOpening,
            SetupChecklistStringKeys.OpensOpening,
            SetupChecklistStringKeys.ActionOpening,
            SetupChecklistStringKeys.DoneOpening,
            Choice: SetupChecklistStringKeys.ChoiceOpening,
            DoneChoice: SetupChecklistStringKeys.DoneChoiceOpening),

        [SetupChecklistRow.DayStart] = new(Symbol.Clock,
            SetupChecklistStringKeys.LabelDayStart,
            SetupChecklistStringKeys.WhyDayStart,
            SetupChecklistStringKeys.OpensDayStart,
            SetupChecklistStringKeys.ActionDayStart,
            SetupChecklistStringKeys.DoneDayStart),

        [SetupChecklistRow.ReceiptDesign] = new(Symbol.ReceiptPlay,
            SetupChecklistStringKeys.LabelReceiptDesign,
            SetupChecklistStringKeys.WhyReceiptDesign,
            SetupChecklistStringKeys.OpensReceiptDesign,
            SetupChecklistStringKeys.ActionReceiptDesign,
            SetupChecklistStringKeys.DoneReceiptDesign),

        [SetupChecklistRow.Numbering] = new(Symbol.NumberSymbol,
            SetupChecklistStringKeys.LabelNumbering,
            SetupChecklistStringKeys.WhyNumbering,
            SetupChecklistStringKeys.OpensNumbering,
            SetupChecklistStringKeys.ActionNumbering,
            SetupChecklistStringKeys.DoneNumbering),

        [SetupChecklistRow.LowStock] = new(Symbol.ShoppingBagDismiss,
            SetupChecklistStringKeys.LabelLowStock,
            SetupChecklistStringKeys.WhyLowStock,
            SetupChecklistStringKeys.OpensLowStock,
            SetupChecklistStringKeys.ActionLowStock,
            SetupChecklistStringKeys.DoneLowStock),

        [SetupChecklistRow.Alerts] = new(Symbol.Alert,
            SetupChecklistStringKeys.LabelAlerts,
            SetupChecklistStringKeys.WhyAlerts,
            SetupChecklistStringKeys.OpensAlerts,
            SetupChecklistStringKeys.ActionAlerts,
            SetupChecklistStringKeys.DoneAlerts),

        [SetupChecklistRow.Devices] = new(Symbol.PhoneCheckmark,
            SetupChecklistStringKeys.LabelDevices,
            SetupChecklistStringKeys.WhyDevices,
            SetupChecklistStringKeys.OpensDevices,
            SetupChecklistStringKeys.ActionDevices,
            SetupChecklistStringKeys.DoneDevices,
            Choice: SetupChecklistStringKeys.ChoiceDevices,
            DoneChoice: SetupChecklistStringKeys.DoneChoiceDevices),

        [SetupChecklistRow.SecondComputer] = new(Symbol.Laptop,
            SetupChecklistStringKeys.LabelSecondComputer,
            SetupChecklistStringKeys.WhySecondComputer,
            SetupChecklistStringKeys.OpensSecondComputer,
            SetupChecklistStringKeys.ActionSecondComputer,
            SetupChecklistStringKeys.DoneSecondComputer,
            Choice: SetupChecklistStringKeys.ChoiceSecondComputer,
            DoneChoice: SetupChecklistStringKeys.DoneChoiceSecondComputer),

        [SetupChecklistRow.PriceLists] = new(Symbol.CurrencyDollarEuro,
            SetupChecklistStringKeys.LabelPriceLists,
            SetupChecklistStringKeys.WhyPriceLists,
            SetupChecklistStringKeys.OpensPriceLists,
            SetupChecklistStringKeys.ActionPriceLists,
            SetupChecklistStringKeys.DonePriceLists),

        [SetupChecklistRow.CustomerGroups] = new(Symbol.Diversity,
            SetupChecklistStringKeys.LabelCustomerGroups,
            SetupChecklistStringKeys.WhyCustomerGroups,
            SetupChecklistStringKeys.OpensCustomerGroups,
            SetupChecklistStringKeys.ActionCustomerGroups,
            SetupChecklistStringKeys.DoneCustomerGroups),

        [SetupChecklistRow.AttendanceAndPay] = new(Symbol.Money,
            SetupChecklistStringKeys.LabelAttendancePay,
            SetupChecklistStringKeys.WhyAttendancePay,
            SetupChecklistStringKeys.OpensAttendancePay,
            SetupChecklistStringKeys.ActionAttendancePay,
            SetupChecklistStringKeys.DoneAttendancePay),
    };

    /// <summary>
    /// Looks up a row's words and returns the default value, null for this record type, when the
    /// row has no entry, rather than throwing. A caller must handle that null. For example,
    /// For(SetupChecklistRow.Devices) gives the PhoneCheckmark glyph with Choice set to
    /// ChoiceDevices. For(SetupChecklistRow.Returns) gives ArrowUndo with Choice left null, so that
    /// row is drawn as a straight link to its page.
    /// </summary>
    public static SetupChecklistReviewWords For(SetupChecklistRow row)
        => Table.GetValueOrDefault(row);
}
