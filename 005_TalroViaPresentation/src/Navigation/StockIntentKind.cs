/*
 * Stock intent kinds numbered explicitly from 1 to 11; the default zero matches none, so an unset
 * kind can be detected.
 */
namespace TalroVia.Presentation.Navigation;

public enum StockIntentKind
{
    OpenPage = 1,

    ShowProduct = 2,

    NewAdjustment = 3,

    ShowAdjustment = 4,

    ShowCount = 5,

    ShowTransfer = 6,

    TraceBatch = 7,

    ShowSerial = 8,

    AddSerials = 9,

    SetLevels = 10,

    ShowIncompleteDevices = 11
}
