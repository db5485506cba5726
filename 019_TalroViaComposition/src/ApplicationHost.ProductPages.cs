/*
 * Keeps the host's product pages and their cache in step with the rest of the program, and moves
 * legacy product pictures into current storage. The page cache is invalidated when the interface
 * language, any setting or the sales-only mode changes: the generation counter is bumped and
 * `pages` is cleared on the UI thread. A kept page being reused gets back the registrations that
 * `RegistrationsOf` recorded for it. Each Compose method leaves `screen` untouched unless the
 * destination is its own. When it matches, it builds the view models, wires them to the host's
 * operations, permissions and routes, takes any pending intent and returns the finished view in
 * `screen`.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Stores;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
		/// <summary>
		/// The HasPending helpers only OR into `pending`, so several can run against one flag and a
		/// true result is never reset. This one matches on the reports intent's Target.
		/// </summary>
		private void HasPendingReportsIntentFor(NavigationDestination destination, ref bool pending) =>
			pending = pending || pendingReportsIntent?.Target == destination;

		/// <summary>
		/// The barcode labels intent carries its own Page, so it matches whichever destination it
		/// names.
		/// </summary>
		private void HasPendingBarcodeLabelsIntentFor(NavigationDestination destination, ref bool pending) =>
			pending = pending || (pendingBarcodeLabelsIntent is not null && destination == pendingBarcodeLabelsIntent.Page);

		/// <summary>
		/// A bulk-edit intent always belongs to the fixed ProductsBulkEdit destination, whatever it
		/// holds.
		/// </summary>
		private void HasPendingBulkEditIntentFor(NavigationDestination destination, ref bool pending) =>
			pending = pending || (pendingBulkEditIntent is not null && destination == NavigationDestination.ProductsBulkEdit);

		/// <summary>
		/// A pending payslip only counts for the StaffPay page.
		/// </summary>
		private void HasPendingPayslipFor(NavigationDestination destination, ref bool pending) =>
			pending = pending || (pendingPayslip != null && destination == NavigationDestination.StaffPay);

		// Every registration the host owns for a destination, carried with its page
		// so regenerating the page recreates them. Adding a host-owned registration
		// means adding it here, or it silently fails to survive its own page's reopen.
		private PageRegistrations RegistrationsOf(NavigationDestination destination) =>
			new(
				StockApprovals: stockApprovals,
				Cash: destination == NavigationDestination.CashManagement ? cashScreen : null
			);

		/// <summary>
		/// Mirror of `RegistrationsOf`: StockApprovals is restored for every page.
		/// </summary>
		private void Reactivate(KeptPage kept)
		{
			stockApprovals = kept.Registrations.StockApprovals;
			// Cash is recorded only for CashManagement, so `cashScreen` is replaced only when that
			// page comes back. Reopening any other page leaves it alone instead of setting it to
			// null.
			if (kept.Destination == NavigationDestination.CashManagement) cashScreen = kept.Registrations.Cash;
			ReactivateReportPage(kept.Destination, kept.Page);
		}

		private void ReactivateReportPage(NavigationDestination destination, Control page)
		{
			// Only pages whose DataContext is a report family view model are put back into
			// `liveReportPages`; every other page is skipped.
			var family = page.DataContext as ReportFamilyPageViewModel;
			if (family is not null) liveReportPages[destination] = family;
		}

		// The cache is cleared synchronously when called on the UI thread, so a
		// caller re-reading `pages` immediately never sees pages the change has invalidated.
		private void ClearPages()
		{
			// The counter is bumped with Interlocked because this can run on any thread. Off the
			// UI thread, the bump is immediate but the clear itself waits for the posted work.
			Interlocked.Increment(ref pageGeneration);
			if (Dispatcher.UIThread.CheckAccess()) pages.Clear();
			else Dispatcher.UIThread.Post(pages.Clear);
			// Every invalidation also releases the sales screen, whichever event caused it.
			ReleaseSalesScreenForAnotherPerson();
		}

		private void OnInterfaceLanguageChangedForPages(object? sender, LanguageChangedEventArgs e) => ClearPages();

		private void OnSettingChangedForPages(object? sender, SettingChangedEventArgs e)
		{
			// A business country change swaps the shop's national id preset first, then the cache
			// is cleared like any other setting change.
			if (string.Equals(e.Definition.Id, SettingsCatalog.BusinessCountry.Id, StringComparison.Ordinal))
				UseShopNationalId();
			ClearPages();
			// The counter formats and the menu are refreshed after the cache, for every setting.
			FollowFormatsOnTheCounter();
			RefreshMenuForSetting(e.Definition.Id);
		}

		private void RefreshMenuForSetting(string settingId)
		{
			// Only these two settings feed `PagesHiddenFromMenu`, so any other setting id leaves
			// the menu as it is.
			if (!string.Equals(settingId, SettingsCatalog.NavigationHiddenPages.Id, StringComparison.Ordinal)
				&& !string.Equals(settingId, SettingsCatalog.ReturnsAllowStoreCredit.Id, StringComparison.Ordinal)) return;
			// Posted to the UI thread; if no shell exists yet, nothing is refreshed.
			Dispatcher.UIThread.Post(() => shell?.RefreshMenu());
		}

		private IReadOnlySet<NavigationDestination> PagesHiddenFromMenu()
		{
			// Scoped to the current branch and register, with no third scope value.
			var context = new SettingScopeContext(BranchUid, RegisterUid, null);
			return HiddenPages.Resolve(
				Settings.Effective(SettingsCatalog.NavigationHiddenPages, context).Value,
				Settings.Effective(SettingsCatalog.ReturnsAllowStoreCredit, context).Value);
		}

		private void FollowFormatsOnTheCounter()
		{
			// Same thread rule as ClearPages: run now on the UI thread, otherwise post.
			if (Dispatcher.UIThread.CheckAccess()) RefreshCounterFormats();
			else Dispatcher.UIThread.Post(RefreshCounterFormats);
		}

		private void RefreshCounterFormats()
		{
			// Does nothing until both the sales formatter and the sales screen exist. Otherwise it
			// applies the current formatter and redraws the screen from its cart.
			if (salesFormatter is not { } follow || salesScreen is not { } screen) return;
			follow.Follow(FormatterNow());
			screen.RefreshFromCart();
		}

		private void UseShopNationalId()
		{
			var context = new SettingScopeContext(BranchUid, RegisterUid, null);
			var country = Settings.Effective(SettingsCatalog.BusinessCountry, context).Value;
			// Looks up the effective country value among the shipped presets and hands the result
			// to ShopNationalId.
			ShopNationalId.Use(CountryPresets.Shipped.Find(country));
		}

		private void OnShellChangedForPages(object? sender, PropertyChangedEventArgs e)
		{
			// An empty or null property name means every property may have changed, so it is
			// checked too. Any other named property, or a sender that is not the shell, is
			// ignored.
			if (sender is not ShellViewModel shell || !string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != nameof(ShellViewModel.IsSalesOnly)) return;
			// Only a real flip of IsSalesOnly clears pages. `pagesSawSalesOnly` remembers the last
			// value seen, so repeated notifications with the same value do nothing.
			if (shell.IsSalesOnly == pagesSawSalesOnly) return;
			pagesSawSalesOnly = shell.IsSalesOnly;
			ClearPages();
		}

		private void NotifyPermissionsChanged() => Permissions?.Invalidate();

		public async Task<int> AdoptLegacyProductPicturesAsync(CancellationToken cancellationToken = default)
		{
			// Fails fast if the host is disposed; all further work runs on the thread pool and
			// honours the token between items.
			ObjectDisposedException.ThrowIf(disposed, this);
			return await Task.Run(() =>
			{
				int adopted = 0;
				// First phase: up to 100000 products with legacy pictures. A missing blob, a
				// picture that PrepareForStorage rejects or a failed Adopt is skipped and not
				// counted.
				foreach (var productUid in ProductImageStore.LegacyPictureProducts(100000))
				{
					cancellationToken.ThrowIfCancellationRequested();
					var blob = ProductImageStore.ReadLegacy(productUid);
					if (blob is null) continue;
					var image = PrepareForStorage(blob);
					if (image is not null && ProductImageStore.Adopt(productUid, image)) adopted++;
				}
				// Looped to the empty result so the whole backlog drains in one pass.
				int moved = 0;
				while (true)
				{
					cancellationToken.ThrowIfCancellationRequested();
					int tonight = 0;
					// Each pass lists up to PictureMoveSlice pictures. The loop stops on a pass
					// that moves none, even if that pass listed pictures that failed to move, so
					// failures cannot spin it forever.
					foreach (var relative in ProductImageStore.PicturesInDatastore(PictureMoveSlice))
					{
						cancellationToken.ThrowIfCancellationRequested();
						if (ProductImageStore.MoveFromDatastore(relative)) tonight++;
					}
					moved += tonight;
					if (tonight == 0) break;
				}
				// The returned count includes both adopted pictures and pictures moved out of the
				// datastore.
				adopted += moved;
				if (adopted > 0)
				{
					// Reclaiming free pages only runs when something changed. `floor` starts at
					// int.MaxValue, so the first non-zero batch always continues.
					int floor = int.MaxValue;
					while (true)
					{
						cancellationToken.ThrowIfCancellationRequested();
						int rewarmed = ProductImageStore.ReclaimFreePages(1000);
						// Stops when a batch of up to 1000 reclaims nothing or no fewer than the
						// previous batch. For example, 1000 then 400 then 0 takes three calls,
						// while 1000 then 1000 stops after the second.
						if (rewarmed == 0 || rewarmed >= floor) break;
						floor = rewarmed;
					}
				}
				return adopted;
			}, cancellationToken).ConfigureAwait(false);
		}

		// Products accept 48 KB. Larger or unrecognised pictures are reduced once
		// on ingress; what still does not fit is not stored.
		private StoredProductImage PrepareForStorage(byte[] legacy)
		{
			// 49152 is 48 × 1024 bytes. A recognised picture within that size is stored as is,
			// with its identity computed over the original bytes.
			if (legacy.Length <= 49152 &&
				ProductImageIdentity.MediaTypeOf(legacy) is { } sourceType)
				return new StoredProductImage(ProductImageIdentity.Compute(legacy), sourceType, legacy);
			// Anything too large or of unknown type, even a small one, gets a single reduction.
			// The reduced bytes must pass the same size and type checks, and identity is then
			// computed over them.
			var reduced = PictureRenderer.Reduce(legacy);
			if (reduced is { } picture && picture.Bytes.Length <= 49152 &&
				ProductImageIdentity.MediaTypeOf(picture.Bytes) is { } type)
				return new StoredProductImage(ProductImageIdentity.Compute(picture.Bytes), type, picture.Bytes);
			// The caller treats null as rejected and counts nothing.
			return null;
		}

		/// <summary>
		/// Used both for the Categories screen and as the Products page's group editor factory, so
		/// each call yields a new model. The actor factory gives null while no user is signed in.
		/// </summary>
		private CategoriesPageViewModel CreateCategoriesPageModel() => new(
			CatalogueOps.CategoryTree, CatalogueOps.BrandList, CatalogGroups.SaveCategory, CatalogGroups.ArchiveCategory,
			CatalogGroups.SaveBrand, CatalogGroups.ArchiveBrand, CatalogueOps.MoveProductsToCategory,
			new CategoriesPageSources(this), InterfaceLanguages, FormatterNow(), Notifier,
			() => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null, RouteToProductsPage, WriteOwnership);

		/// <summary>
		/// Built on first read and cached. BranchUid is captured once, while the register and the
		/// business day are read through lambdas on every query.
		/// </summary>
		public ProductsDashboardQuery ProductsDashboardRead =>
			productsDashboard ??= new ProductsDashboardQuery(
				new SqliteProductsDashboardStore(writer, BaseCurrency),
				() => BusinessCalendar().DayOf(Clock.Effective), Audit, BranchUid, () => RegisterUid, saleHistoryWindow);

		/// <summary>
		/// The route opens the Sales report named here, prefilled with the dashboard's From and To.
		/// It returns whatever RouteToReportsPage returns.
		/// </summary>
		private void ProductsDashboardRankingRoute(ref Func<ReportRange, bool>? route) => route = range =>
			RouteToReportsPage(ReportsIntent.Report(
				NavigationDestination.ReportsSales,
				"rpt-sal-004",
				new ReportsFilterPrefill(range.From, range.To)));

		private void ComposeProductsDashboardScreen(NavigationDestination destination, ref Control screen)
		{
			if (destination != NavigationDestination.ProductsDashboard) return;
			Func<ReportRange, bool>? reportRoute = null;
			ProductsDashboardRankingRoute(ref reportRoute);
			// The earliest business day is null when there is no sale history window. Navigation
			// checks go through the shell at the moment they are used.
			var dashboard = new ProductsDashboardViewModel(ProductsDashboardRead, InterfaceLanguages, FormatterNow(),
				() => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null, () => saleHistoryWindow?.EarliestBusinessDay(), () => BusinessCalendar().DayOf(Clock.Effective), FirstDayOfWeek, () => Clock.Effective,
				new ProductsDashboardLinks(
					RouteToProductsPage, target => ComposeShell().CanNavigateTo(target), target => ComposeShell().NavigateTo(target),
					ReadDashboardCoverage, reportRoute));
			screen = new ProductsDashboardView(dashboard);
		}

		private void ComposeProductsProductsScreen(NavigationDestination destination, ref Control screen)
		{
			if (destination != NavigationDestination.ProductsProducts) return;
		// Takes the products intent before building anything. When one is present, the pending
		// product is not taken and stays pending.
		var productsIntent = TakeProductsIntent(NavigationDestination.ProductsProducts);

		// One actor factory is shared by the history and list models below.
		Func<UserActor?> actors = () => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null;
		var productsModel = new ProductsViewModel(
			InterfaceLanguages, FormatterNow(),
			Catalog, Products, StockOnHand, StockMovementHistory, Barcodes, Units, Categories, Brands, ProductTaxRates,
			CatalogGroups, Permissions, Permissions, BaseCurrency,
			() => string.Empty,
			PictureRenderer, Inventory, Locations, Suppliers, BranchUid,
			() => SellableLocationOrNone(), CurrentBusinessType,
			WriteOwnership, Notifier, PackLevels);
		// The country is read from settings at each call, not fixed when the page is built.
		productsModel.AttachCountry(() => Settings.Effective(SettingsCatalog.BusinessCountry, new SettingScopeContext(BranchUid, RegisterUid, null)).Value);
		AttachVariantGrid(productsModel);
		AttachProductSupplierTab(productsModel);
		ProductLeave.Attach(productsModel);
		productsModel.AttachRoutes(RouteToProductsPage, RouteToStockPage,
			target => ComposeShell().CanNavigateTo(target));
		productsModel.AttachGroupEditor(CreateCategoriesPageModel);
		// The same engine the checkout uses, so the two surfaces round a gross
		// to tax identically.
		productsModel.AttachTaxSplit((taxGroup, category, gross) =>
		{
			// Rates are resolved at the effective clock time in Unix seconds. A null or empty rate
			// set yields null, meaning no split is shown.
			var resolution = TaxResolver.Resolve(taxGroup, category, Clock.Effective.ToUnixTimeSeconds());
			return resolution.Rates is { Count: > 0 }
				? TalroVia.Core.Monetary.TaxInclusivePrice.DecomposeComponents(gross, resolution.Rates.ToArray()).Totals
				: null;
			});
		productsModel.AttachHistory(new ProductHistoryViewModel(
			InterfaceLanguages, FormatterNow(), ProductHistory, StockPages.Movements, actors,
			() => BusinessCalendar().DayOf(Clock.Effective), FirstDayOfWeek,
			new StockPageLinks(
				RouteToStockPage,
				target => ComposeShell().CanNavigateTo(target),
				RouteToSale,
				productUid => RouteToProductsPage(ProductsIntent.Product(productUid)))));
		AttachProductBatchSlice(productsModel);
		AttachProductSerialSlice(productsModel);
		AttachProductGroupPrices(productsModel);
		var productListModel = new ProductListViewModel(
			InterfaceLanguages, FormatterNow(), ProductList, ProductSearch, actors,
			PicturesDrawn, searchRebuild, PackStock);
		productListModel.AttachShowPreference(
			() => ProductListShowPreference.Load(ProductListShowPreference.DefaultPath),
			show => ProductListShowPreference.Save(ProductListShowPreference.DefaultPath, show));
		AttachProductListExport(productListModel);
		AttachProductListLabels(productListModel);
		AttachProductListBulkEdit(productListModel);
		AttachProductListLibrary(productListModel);
		var pageModel = new ProductsPageViewModel(InterfaceLanguages, productListModel, productsModel);
		pageModel.Apply(productsIntent);
		// The pending product is consumed only when no intent arrived, and opens once the list has
		// loaded.
		if (productsIntent is null) if (TakePendingProduct() is { } landing) { var at = landing; pageModel.OpenProductWhenLoaded(at); }
		// Loading is started and not awaited; the view is built straight away.
		pageModel.LoadAsync();
		var productsPage = new ProductsPageView(pageModel);
		screen = productsPage;
		}

		/// <summary>The Serial Numbers page's list read (built in ConstructStockPageSerials).</summary>
		public TalroVia.Application.Inventory.ViewSerialListOperation SerialList { get; private set; } = null!;

		/// <summary>The per-unit card's read.</summary>
		public TalroVia.Application.Inventory.ViewDeviceOperation DeviceViewer { get; private set; } = null!;

		/// <summary>The Check Device worksheet.</summary>
		public TalroVia.Application.Inventory.CheckDeviceOperation DeviceCheck { get; private set; } = null!;

		/// <summary>Moves a unit to another variant.</summary>
		public TalroVia.Application.Inventory.ChangeDeviceVariantOperation DeviceVariant { get; private set; } = null!;

		/// <summary>Corrects a unit's cost.</summary>
		public TalroVia.Application.Inventory.CorrectDeviceCostOperation DeviceCost { get; private set; } = null!;

		/// <summary>Records what a unit is installed on.</summary>
		public TalroVia.Application.Inventory.SetDeviceInstalledOnOperation DeviceInstalledOn { get; private set; } = null!;

		/// <summary>The walk-in device buying flow, offered only where the edition retails devices.</summary>
		private void ComposeDeviceBuying(ref TalroVia.Presentation.DeviceCapture.IDeviceBuying? buying)
		{
			// Outside editions with device retail, `buying` stays null and the Add serials model
			// receives null.
			if (!TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.DeviceRetail)) return;
			buying = new DeviceBuying(this);
		}

		/// <summary>A unit's Print label route, present only when the labels page can be navigated to.</summary>
		private void DeviceLabelsRoute(ref Func<Guid, bool>? route)
		{
			// The route stays null when the shell cannot reach Barcode labels, so the unit offers no
			// Print label.
			if (!ComposeShell().CanNavigateTo(NavigationDestination.ProductsBarcodeLabels)) return;
			// A single unit is passed as a one-item collection to the same Devices intent the list
			// uses.
			route = serialUid => RouteToBarcodeLabels(BarcodeLabelsIntent.Devices([serialUid]));
		}

		/// <summary>Attaches the device list's Print labels command, present only when the labels page can be navigated to.</summary>
		private void AttachDeviceListLabels(SerialNumbersPageViewModel page)
		{
			// Same reachability test as the single-unit route; without it, the list gets no Print
			// labels command.
			if (!ComposeShell().CanNavigateTo(NavigationDestination.ProductsBarcodeLabels)) return;
			page.AttachPrintLabels(
				() => InterfaceLanguages.Text(BarcodeLabelsWrapUpStringKeys.ListPrintLabels),
				serialUids => RouteToBarcodeLabels(BarcodeLabelsIntent.Devices(serialUids)));
		}

		private void ComposeProductsCategoriesScreen(NavigationDestination destination, ref Control screen)
		{
			if (destination != NavigationDestination.ProductsCategories) return;
		// Drains any leftover handoff, so it cannot fire against a page that
		// arrives much later.
		TakeProductsIntent(destination);
		screen = new CategoriesPageView(CreateCategoriesPageModel());
		}

		private void ComposeProductsVariantsScreen(NavigationDestination destination, ref Control screen)
		{
			if (destination != NavigationDestination.ProductsVariants) return;
		var variantsPage = new VariantsPageViewModel(
			CatalogueOps, VariantAttributes, VariantAttributeValues,
			() => "{PARENT}-{CODES}",
			InterfaceLanguages, FormatterNow(), Notifier, () => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null, WriteOwnership);
		screen = new VariantsPageView(variantsPage);
		}

		private void ComposeProductsDevicesScreen(NavigationDestination destination, ref Control screen)
		{
			if (destination != NavigationDestination.ProductsDevices) return;
		// One formatter is shared by every device view model built here, so they all format alike.
		var deviceFormatter = FormatterNow();
		var sources = new SerialPageSources(this);
		var serialUnit = new SerialUnitViewModel(InterfaceLanguages, deviceFormatter,
			DeviceViewer, Serials.UpdateFacts, DeviceCheck, DeviceVariant, DeviceCost, new DevicePageSources(this),
			Permissions, Permissions, Ids, WriteOwnership, Notifier,
			() => BusinessDayNow(), DeviceInstalledOn);
		// Write-off and the customer and product routes are given null when the shell cannot reach
		// their page.
		serialUnit.AttachWriteOff(ComposeShell().CanNavigateTo(NavigationDestination.StockAdjustments) ? RouteToStockPage : null);
		Func<Guid, bool>? deviceLabelsRoute = null;
		DeviceLabelsRoute(ref deviceLabelsRoute);
		serialUnit.AttachPrintLabel(deviceLabelsRoute);
		serialUnit.AttachCustomerRoute(ComposeShell().CanNavigateTo(NavigationDestination.Customers)
			? (customerUid => RouteToCustomerPage(CustomerIntent.Details(customerUid))) : null);
		serialUnit.AttachProductRoute(ComposeShell().CanNavigateTo(NavigationDestination.Products)
			? (productUid => RouteToProductsPage(ProductsIntent.Product(productUid))) : null);
		// Each saved unit asks the shell to refresh its alerts.
		serialUnit.Completion.Saved += (_, _) => ComposeShell().RequestAlertsRefresh();
		// A local function, so the conflict and entry models read the country each time they ask.
		string Country() => Settings.Effective(SettingsCatalog.BusinessCountry, new SettingScopeContext(BranchUid, RegisterUid, null)).Value;
		// One conflict source is shared by the conflict model and the Add serials model.
		var deviceConflictSource = new TalroVia.Persistence.Inventory.SqliteDeviceConflictSource(writer, BaseCurrency);
		var deviceConflict = new DeviceConflictViewModel(InterfaceLanguages, deviceFormatter, deviceConflictSource,
			Permissions, Country);
		var supplierEditor = new SupplierEditorViewModel(Procurement.Administration, null, InterfaceLanguages, deviceFormatter,
			BaseCurrency, () => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null, () => Clock.Effective, Notifier, WriteOwnership);
		TalroVia.Presentation.DeviceCapture.IDeviceBuying? deviceBuying = null;
		ComposeDeviceBuying(ref deviceBuying);
		var deviceEntry = new AddSerialsViewModel(InterfaceLanguages, deviceFormatter,
			Serials.Register, Serials.CheckCodes, sources, Permissions, Permissions, Ids, deviceConflict,
			deviceConflictSource, Country, WriteOwnership, supplierEditor, () => BusinessDayNow(), deviceBuying,
			FundsGuidance);
		var devicesPage = new SerialNumbersPageViewModel(InterfaceLanguages, deviceFormatter,
			SerialList, serialUnit, deviceEntry, sources, Permissions, Permissions, WriteOwnership, Notifier,
			DraftLeave);
		AttachDeviceListLabels(devicesPage);
		screen = new SerialNumbersPageView { DataContext = devicesPage };
		// The intent is taken after the view exists. AddSerials with at least one product and
		// ShowSerial with a serial each return without LoadAsync. AddSerials with an empty list
		// falls through to a normal load. ShowIncompleteDevices sets the filter, then loads.
		var devicesIntent = TakeStockIntent(destination);
		if (devicesIntent is { Kind: StockIntentKind.AddSerials }
			&& devicesIntent.ProductUids is { Count: > 0 })
		{
			devicesPage.BeginAdd(devicesIntent.ProductUids);
			return;
		}
		if (devicesIntent is { Kind: StockIntentKind.ShowSerial } && devicesIntent.SerialUid is { } deviceUid)
		{
			// Opening the device is started and not awaited.
			devicesPage.OpenDeviceAsync(deviceUid);
			return;
		}
		if (devicesIntent is { Kind: StockIntentKind.ShowIncompleteDevices })
			devicesPage.ShowIncomplete();
		devicesPage.LoadAsync();
		}
}
