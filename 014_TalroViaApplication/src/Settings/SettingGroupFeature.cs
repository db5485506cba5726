/*
 * Maps a setting group to the edition feature it depends on, or to null for groups not listed, and
 * IsInBuild passes that result, null included, to EditionFeatures.Has.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Settings;

public static class SettingGroupFeature
{
    public static Feature? Of(SettingGroup group) => group switch
    {
        SettingGroup.Selling or SettingGroup.Money
            or SettingGroup.Policies or SettingGroup.Scanning => Feature.CashierPos,
        SettingGroup.Receipts => Feature.ReceiptPrinting,
        SettingGroup.StaffPay => Feature.StaffMoney,
        _ => null
    };

    public static bool IsInBuild(SettingGroup group)
        => EditionFeatures.Has(Of(group));
}
