using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Navigation;

// GoodsReceivedView's collaborators, bundled so adding one does not change the constructor. They are
// almost all constants the shell wires from already-built things, so the bundle is wiring only.
namespace TalroVia.Presentation.Purchases;

/// <summary>
/// Optional members default to null, so callers that lack a picker, device panel or price store can
/// omit them; consumers must check each for null. The Func members are read at each call, so Today,
/// Now and Tolerance reflect current values rather than construction-time ones.
/// </summary>
public sealed record GoodsReceivedServices(
    PurchasingOperations Purchasing,
    ProductSearchOperation Search,
    IGoodsReceivedSources Sources,
    IActorSource Actors,
    Func<PurchasesIntent, bool> Route,
    Func<StockIntent, bool> RouteStock,
    Func<NavigationDestination, bool> CanOpen,
    Func<Guid> NewClientKey,
    Func<DateOnly> Today,
    Func<DateTimeOffset> Now,
    Func<string> UserName,
    Func<long> Tolerance,
    Currency Currency,
    bool BillsExist,
    bool ExpiryInBuild,
    Func<DayOfWeek>? FirstDayOfWeek = null,
    IProductPicking? Picking = null,
    IDeviceCapturePanel? DeviceCapture = null,
    IParentVariantSource? ParentVariants = null,
    IPurchasePrices? Prices = null,
    Func<PurchasePriceSettings>? PriceSettings = null,
    ILibraryPicking? Library = null);
