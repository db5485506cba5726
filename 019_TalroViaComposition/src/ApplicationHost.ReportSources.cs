/*
 * Supplies the reporting screens with what they need from the host: pick lists and text searches
 * for report filters, navigation when a report row is drilled into, and a place for exported
 * files. The filter sources and the navigator each keep only a reference back to the
 * ApplicationHost and read its live services on every call, so nothing is cached between calls. A
 * drill first passes a permission check, then may become a Reports sub-page carrying a filter, and
 * only otherwise follows a route chosen by its target. The file helper holds no state and only
 * builds a folder path or shows a folder.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Composition;

/// <summary>
/// The application's composition root.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// The most rows a searched filter or picker asks for at once.
    /// </summary>
    private const int ReportSearchLimit = 50;

    /// <summary>
    /// The report-picker sources: the live master data for the small dimensions, plus searches
    /// for products, customers and suppliers.
    /// </summary>
    private sealed class ReportFilterSources : TalroVia.Presentation.ViewModels.IReportFilterSources
    {
        /// <summary>
        /// The host is read afresh on each call, so branch, user and master-data changes show up at
        /// once.
        /// </summary>
        private readonly ApplicationHost _host;
        public ReportFilterSources(ApplicationHost host) => _host = host;

        /// <summary>
        /// Returns whole lists for the small dimensions. Registers and locations are limited to the
        /// current branch. Archived entries are dropped for every list except registers and
        /// cashiers. Only categories and brands are sorted, by name in current-culture
        /// case-insensitive order; the rest keep their source order. Any other dimension, such as
        /// Product, yields an empty list.
        /// </summary>
        public IReadOnlyList<ReportFilterOption> Choices(ReportDimensions dimension) => dimension switch
        {
            ReportDimensions.Register => _host.Registers.ListOf(_host.BranchUid)
                .Select(till => Option(till.Uid, till.Name)).ToList(),
            ReportDimensions.Location => _host.Locations.ListOf(_host.BranchUid)
                .Where(place => !place.IsArchived)
                .Select(place => Option(place.Uid, place.Name)).ToList(),
            ReportDimensions.Cashier => _host.SaleHistoryStaff()
                .Select(person => Option(person.Uid, person.Name)).ToList(),
            ReportDimensions.Category => _host.Categories.List()
                .Where(category => !category.IsArchived)
                .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(category => Option(category.Uid, category.Name)).ToList(),
            ReportDimensions.Brand => _host.Brands.List()
                .Where(brand => !brand.IsArchived)
                .OrderBy(brand => brand.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(brand => Option(brand.Uid, brand.Name)).ToList(),
            ReportDimensions.CustomerGroup => _host.CustomerGroups.List()
                .Where(group => !group.IsArchived)
                .Select(group => Option(group.Uid, group.Name)).ToList(),
            ReportDimensions.PaymentMethod => _host.PaymentMethods.List()
                .Where(method => !method.IsArchived)
                .Select(method => Option(method.Uid, _host.PaymentMethodNaming.NameOf(method))).ToList(),
            _ => Array.Empty<ReportFilterOption>()
        };

        /// <summary>
        /// Handles the dimensions too large to list. A blank or whitespace term returns nothing
        /// rather than everything.
        /// </summary>
        public async Task<IReadOnlyList<ReportFilterOption>> SearchAsync(
            ReportDimensions dimension, string term, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(term))
            {
                return Array.Empty<ReportFilterOption>();
            }
            switch (dimension)
            {
                case ReportDimensions.Product:
                    // Product search needs a current user uid; with none, an empty list is
                    // returned without searching.
                    if (_host.Permissions.UserUid is not { } actorUid)
                    {
                        return Array.Empty<ReportFilterOption>();
                    }
                    // Unlike the Choices lists, archived products are included, and at most
                    // ReportSearchLimit picks are requested. ConfigureAwait(true) resumes on the
                    // captured context.
                    var picks = await _host.ProductPicking.SearchAsync(term, ProductPickScope.Any with
                    {
                        IncludeArchived = true,
                        Limit = ReportSearchLimit
                    }, cancellationToken).ConfigureAwait(true);
                    return picks.Picks.Select(pick => Option(pick.Uid, pick.Name)).ToList();
                case ReportDimensions.Customer:
                    // Archived customers are included, and walk-in customers are removed after the
                    // limit is applied, so fewer than ReportSearchLimit rows can come back. The
                    // label falls back from an empty name to the phone as typed, then to an empty
                    // string.
                    return _host.Customers.List(term, includeArchived: true, limit: ReportSearchLimit)
                        .Where(customer => !customer.IsWalkIn)
                        .Select(customer => Option(
                            customer.Uid, customer.Name.Length > 0 ? customer.Name : customer.PrimaryPhone?.Typed ?? string.Empty)).ToList();
                case ReportDimensions.Supplier:
                    // Supplier labels come from the host's SupplierLabel, the same text NameOf
                    // returns for a stored supplier uid.
                    return _host.Suppliers.List(SupplierQuery.Matching(term, ReportSearchLimit).WithCustomerSellers())
                        .Select(supplier => Option(supplier.Uid, _host.SupplierLabel(supplier))).ToList();
                default:
                    return Array.Empty<ReportFilterOption>();
            }
        }

        /// <summary>
        /// Passes the host's product picking service through unchanged for the picker UI.
        /// </summary>
        public IProductPicking ProductPicking => _host.ProductPicking;

        /// <summary>
        /// Turns a stored uid back into a label for the searched dimensions. It returns null for
        /// other dimensions or an unknown uid. A customer gets its raw name here, without the phone
        /// fallback used in SearchAsync.
        /// </summary>
        public string? NameOf(ReportDimensions dimension, Guid uid) => dimension switch
        {
            ReportDimensions.Product => _host.Products.Find(uid)?.Name,
            ReportDimensions.Customer => _host.Customers.Find(uid)?.Name,
            ReportDimensions.Supplier => _host.Suppliers.Find(uid) is { } supplier ? _host.SupplierLabel(supplier) : null,
            _ => null
        };

        /// <summary>
        /// The "D" format gives the hyphenated 36-character Guid text under the invariant culture,
        /// so option keys match no matter what the user's locale is.
        /// </summary>
        private static ReportFilterOption Option(Guid uid, string name)
            => new(uid.ToString("D", System.Globalization.CultureInfo.InvariantCulture), name);
    }

    private sealed partial class ReceiptDesignContext : TalroVia.Presentation.Features.ReceiptSettings.IReceiptDesignContext
    {
    }

    /// <summary>
    /// Deliver a report row's drill: a report figure opens the Reports sub-page carrying its
    /// filter; a sale, a customer statement or a purchase document opens through its precise
    /// route; every other target navigates to its destination. A target the caller is not
    /// allowed to open delivers nothing at all.
    /// </summary>
    private sealed class ReportNavigation : TalroVia.Presentation.ViewModels.IReportNavigation
    {
        private readonly ApplicationHost _host;
        public ReportNavigation(ApplicationHost host) => _host = host;

        /// <summary>
        /// A target whose destination maps to None can never be opened. For any other target, the
        /// shell decides whether the current user may go there.
        /// </summary>
        public bool CanOpen(ReportTarget target)
        {
            var destination = ReportRoutes.DestinationOf(target);
            return destination != NavigationDestination.None && _host.ComposeShell().CanNavigateTo(destination);
        }

        /// <summary>
        /// Returns false, and navigates nowhere, when the target is not allowed. Otherwise it
        /// returns whatever the chosen route reports.
        /// </summary>
        public bool Open(ReportRowDrill drill, ReportFilter filter)
        {
            if (!CanOpen(drill.Target))
            {
                return false;
            }
            // A report's own query door (a P&L figure) hands a filter, not an aggregate
            // identifier: the destination is a Reports sub-page carrying that filter.
            if (ReportDrills.ReportOf(drill, filter) is { } intent)
            {
                return _host.RouteToReportsPage(intent);
            }
            // An identifier that is not a Guid makes every id-based case below short-circuit to
            // false without routing.
            var isId = Guid.TryParse(drill.Identifier, out var id);
            // An empty or missing range passes null for both ends of the customer statement
            // period.
            var from = filter.Range is { IsEmpty: false } range ? range.From : (DateOnly?)null;
            var to = filter.Range is { IsEmpty: false } rangeTo ? rangeTo.To : (DateOnly?)null;
            // Purchase documents each map to their own PurchasesIntent factory on the Purchases
            // page. A target not listed here opens its plain destination and carries no
            // identifier.
            return drill.Target switch
            {
                ReportTarget.Sale => isId && _host.RouteToSale(id),
                ReportTarget.Statement => isId
                    && _host.RouteToCustomerPage(CustomerIntent.Statement(id, from, to)),
                ReportTarget.PurchaseBill => isId && _host.RouteToPurchasesPage(PurchasesIntent.Bill(id)),
                ReportTarget.PurchaseOrder => isId && _host.RouteToPurchasesPage(PurchasesIntent.Order(id)),
                ReportTarget.PurchaseReceipt => isId && _host.RouteToPurchasesPage(PurchasesIntent.Receipt(id)),
                ReportTarget.PurchaseReturn => isId && _host.RouteToPurchasesPage(PurchasesIntent.Return(id)),
                ReportTarget.SupplierPayment => isId && _host.RouteToPurchasesPage(PurchasesIntent.Payment(id)),
                _ => _host.ComposeShell().NavigateTo(ReportRoutes.DestinationOf(drill.Target))
            };
        }

        /// <summary>
        /// Forwards the intent to the host's Reports page routing unchanged.
        /// </summary>
        public bool OpenReport(TalroVia.Presentation.Navigation.ReportsIntent intent) => _host.RouteToReportsPage(intent);
    }

    private sealed class ReportFiles : TalroVia.Presentation.ViewModels.IReportFiles
    {
        /// <summary>
        /// Exports always land under the user's Documents folder in TalroVia/Reports; this only
        /// builds the path and never creates the folder.
        /// </summary>
        public string Folder() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TalroVia", "Reports");

        /// <summary>
        /// Shows the folder that holds an exported file, not the file itself. It finishes quietly
        /// when that folder cannot be shown.
        /// </summary>
        public async Task RevealAsync(string path)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                // A path with no directory part, or no main window to host the storage provider,
                // ends the call early.
                if (directory is null || MainWindow() is not { } top)
                {
                    return;
                }
                // The directory must be absolute for this Uri constructor. A relative one throws,
                // and the catch below absorbs it.
                var folder = await top.StorageProvider.TryGetFolderFromPathAsync(new Uri(directory, UriKind.Absolute)).ConfigureAwait(true);
                if (folder is not null)
                {
                    // A null folder means the storage provider could not resolve the path, and
                    // nothing is launched.
                    await top.Launcher.LaunchFileAsync(folder).ConfigureAwait(true);
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Opening the folder is a convenience; failing to open it must not fail
                // the caller.
            }
        }
    }

    private readonly partial record struct DevDevicesPass(
        int Received, int Sold, int BoughtBack, int WrittenOff, string Skipped, string? Failure);
}
