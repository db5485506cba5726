using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductPageView : UserControl
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        Layer = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ModalLayer>("Layer") : default;
        DialogHost = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Panel>("DialogHost") : default;
        ArchivePanel = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.FormPanel>("ArchivePanel") : default;
        ArchiveKeepButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ArchiveKeepButton") : default;
        ArchiveConfirmButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ArchiveConfirmButton") : default;
        LeavePanel = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.FormPanel>("LeavePanel") : default;
        LeaveKeepButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("LeaveKeepButton") : default;
        LeaveDiscardButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("LeaveDiscardButton") : default;
        CategoryEditor = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Categories.CategoryEditorPanel>("CategoryEditor") : default;
        BrandEditor = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Categories.BrandEditorPanel>("BrandEditor") : default;
        SupplierPanelSlot = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ContentControl>("SupplierPanelSlot") : default;
        BackButton = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.BackLink>("BackButton") : default;
        Title = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.TextBlock>("Title") : default;
        PageTabs = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.TabControl>("PageTabs") : default;
        ProductName = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductName") : default;
        ProductPrice = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.AffixBox>("ProductPrice") : default;
        ProductUnit = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ComboBox>("ProductUnit") : default;
        ProductKind = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ListBox>("ProductKind") : default;
        ProductSerialTracked = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductSerialTracked") : default;
        ProductDeviceType = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ComboBox>("ProductDeviceType") : default;
        ProductMedicine = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductMedicine") : default;
        ProductCategory = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.PickerBox>("ProductCategory") : default;
        ProductBrand = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.PickerBox>("ProductBrand") : default;
        ProductSku = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductSku") : default;
        ProductReceiptName = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductReceiptName") : default;
        ProductKitchenName = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductKitchenName") : default;
        ProductShelfLocation = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductShelfLocation") : default;
        ProductTags = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.TokenListEditor>("ProductTags") : default;
        ProductAddFirstPack = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ProductAddFirstPack") : default;
        ProductPackRows = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ItemsControl>("ProductPackRows") : default;
        ProductAddPack = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ProductAddPack") : default;
        ProductSoldAs = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ComboBox>("ProductSoldAs") : default;
        ProductBoughtAs = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ComboBox>("ProductBoughtAs") : default;
        ProductBarcode = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductBarcode") : default;
        ProductGenerateBarcode = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ProductGenerateBarcode") : default;
        ProductBarcodeList = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ScrollViewer>("ProductBarcodeList") : default;
        ProductChooseImage = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ProductChooseImage") : default;
        ProductRemoveImage = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ProductRemoveImage") : default;
        ProductTileColour = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ListBox>("ProductTileColour") : default;
        ProductGenericName = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductGenericName") : default;
        ProductSaltComposition = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductSaltComposition") : default;
        ProductStrength = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductStrength") : default;
        ProductDosageForm = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.AutoCompleteBox>("ProductDosageForm") : default;
        ProductStorageConditions = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.AutoCompleteBox>("ProductStorageConditions") : default;
        ProductDescription = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductDescription") : default;
        ProductPricingPrice = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.AffixBox>("ProductPricingPrice") : default;
        ProductTaxRate = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.AffixBox>("ProductTaxRate") : default;
        ProductTaxUseCategory = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ProductTaxUseCategory") : default;
        ProductTaxInclusive = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductTaxInclusive") : default;
        ProductTaxOwedNotice = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.InlineNotice>("ProductTaxOwedNotice") : default;
        ProductMrp = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.AffixBox>("ProductMrp") : default;
        ProductMinPrice = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.AffixBox>("ProductMinPrice") : default;
        ProductMrpDiscountNotice = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.InlineNotice>("ProductMrpDiscountNotice") : default;
        ProductCost = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.AffixBox>("ProductCost") : default;
        ProductMarkup = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.AffixBox>("ProductMarkup") : default;
        ProductNoDiscount = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductNoDiscount") : default;
        ProductPriceChange = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductPriceChange") : default;
        ProductFavourite = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductFavourite") : default;
        VariantsSlot = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ContentControl>("VariantsSlot") : default;
        StockControlSlot = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ContentControl>("StockControlSlot") : default;
        ProductExpiryTracked = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductExpiryTracked") : default;
        ProductBatchTracked = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductBatchTracked") : default;
        ProductExpiryDiscountDays = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductExpiryDiscountDays") : default;
        ProductExpiryReturnDays = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ValidatedTextBox>("ProductExpiryReturnDays") : default;
        ProductOnExpiry = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ComboBox>("ProductOnExpiry") : default;
        ProductReturnableToSupplier = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.CheckBox>("ProductReturnableToSupplier") : default;
        SerialTable = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.DeferredContent>("SerialTable") : default;
        SuppliersSlot = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ContentControl>("SuppliersSlot") : default;
        ProductWarrantyCovers = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.WarrantyCoversEditorView>("ProductWarrantyCovers") : default;
        WarrantyGivenCard = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.TitledCard>("WarrantyGivenCard") : default;
        WarrantyGivenRows = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.ItemsControl>("WarrantyGivenRows") : default;
        HistoryView = nameScope is not null ? nameScope.Find<global::TalroVia.Presentation.Controls.ProductHistoryView>("HistoryView") : default;
        ArchiveButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("ArchiveButton") : default;
        RestoreButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("RestoreButton") : default;
        ActionBarGrid = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Grid>("ActionBarGrid") : default;
        CancelButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("CancelButton") : default;
        SaveButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("SaveButton") : default;
        SaveAndAddButton = nameScope is not null ? nameScope.Find<global::Avalonia.Controls.Button>("SaveAndAddButton") : default;
    }

    private void OnBarcodeLostFocus(object? sender, FocusChangedEventArgs e)
    {
        // Whitespace-only barcode text is ignored, so tabbing through an empty or blank field
        // never triggers acceptance; a null Model also skips it.
        if (Model is { Barcode: { } barcode } && barcode.Trim().Length > 0)
            ProductsPageView.Observe(Model.AcceptBarcodeAsync());
    }

    private void OnRefreshRequested(object? sender, EventArgs e)
    {
        // Does nothing when no Model is set.
        Model?.Refresh();
    }

    /// <summary>
    /// Stacks the action bar whenever the new width falls below ActionBarBreakWidth, and unstacks
    /// it again once the page widens past it.
    /// </summary>
    private void OnPageSizeChanged(object? sender, SizeChangedEventArgs e) =>
        ShapeActionBar(e.NewSize.Width < ActionBarBreakWidth);
}
