using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Devices;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.TradeIn;

/// <summary>
/// Finds and creates the catalogue products a trade-in is valued against. The screen reads
/// only through this, so a test hands it a fake and never opens a database.
/// </summary>
[EditionFeature(Feature.VendorArrivals)]
public interface ITradeInCatalogue
{
    /// <summary>
    /// Whether this install may add a new product. A corporate terminal's catalogue is
    /// mirrored from the master, so a product made here would never come back; the screen
    /// hides the create affordance there, and <see cref="CreateIsMasterOnly"/> names why.
    /// </summary>
    bool CanCreate { get; }

    /// <summary>True on a slave install, so the screen can say where creation happens.</summary>
    bool CreateIsMasterOnly { get; }

    /// <summary>
    /// The devices whose brand, model or family the phrase describes. Capped at
    /// <paramref name="limit"/>.
    /// </summary>
    Task<IReadOnlyList<TradeInProduct>> SearchAsync(string text, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// The devices already created for one family. A seller who has valued a variant before
    /// can pick it rather than type it a second time, so the second trade-in stamps the same
    /// product uid.
    /// </summary>
    Task<IReadOnlyList<TradeInProduct>> VariantsOfAsync(Guid parentUid, CancellationToken cancellationToken);

    /// <summary>
    /// One device by uid, or <see langword="null"/> when there is none.
    /// </summary>
    Task<TradeInProduct> FindAsync(Guid uid, CancellationToken cancellationToken);

    /// <summary>The brands the new-device form offers.</summary>
    Task<IReadOnlyList<TradeInBrand>> BrandsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Adds a device the seller typed, always marked as a device. A blank name is a refusal,
    /// not an exception.
    /// </summary>
    Task<TradeInProductCreation> CreateAsync(string name, DeviceType type, Guid? brandUid, CancellationToken cancellationToken);

    /// <summary>
    /// Known-model suggestions for trade-in product entry. By default there are none.
    /// </summary>
    Task<TradeInLibrarySuggestions> SearchLibraryAsync(string text, int limit, CancellationToken cancellationToken)
        => Task.FromResult(TradeInLibrarySuggestions.None);

    /// <summary>
    /// Uses a known product model from the library to make one sellable device. By default
    /// this fails.
    /// </summary>
    Task<TradeInProductCreation> CreateFromLibraryAsync(Guid itemUid, CancellationToken cancellationToken)
        => Task.FromResult(new TradeInProductCreation(null, TradeInProductRefusal.Failed, ""));
}

/// <summary>
/// The person who handed the device in, to write on their slip (the seller block).
/// <see cref="HasCnic"/> tells whether a CNIC is already on their record.
/// </summary>
[EditionFeature(Feature.VendorArrivals)]
public sealed record TradeInSeller(Guid CustomerUid, string Name, string Phone, bool HasCnic);

/// <summary>
/// The result of looking up a seller's CNIC: whether it was <see cref="Found"/>, whether a
/// CNIC is on record, and the number.
/// </summary>
[EditionFeature(Feature.VendorArrivals)]
public sealed record TradeInCnic(bool Found, bool HasCnic, string Number);

/// <summary>
/// The customer a trade-in names, found or made, or the reason it was refused. When the
/// refusal is a duplicate, <see cref="ExistingName"/> names the customer already held.
/// </summary>
[EditionFeature(Feature.VendorArrivals)]
public sealed record TradeInCustomerCreation(TradeInSeller? Seller, TradeInCustomerRefusal Refusal, string ExistingName);

/// <summary>
/// The trade-in flow's whole dependency surface, in one record. The product adapter builds
/// it and the trade-in screen reads it, so the screen needs no internal contracts of its own.
/// </summary>
[EditionFeature(Feature.VendorArrivals)]
public sealed record TradeInServices(
    CheckDeviceCodesOperation Check,
    IActorSource Actors,
    ITradeInCatalogue Catalogue,
    ITradeInSellers Sellers,
    // Three hooks, read each time the screen needs them rather than fixed when the record is
    // made: the limit after the seller prints, the authorisation outcome after a transaction
    // that may roll back, the formatter on every paint.
    Func<TradeInLimit> Limit,
    Func<TradeInApprovalDetails, CancellationToken, Task<ApprovalOutcome>> Authorise,
    Func<IValueFormatter> Formatter);
