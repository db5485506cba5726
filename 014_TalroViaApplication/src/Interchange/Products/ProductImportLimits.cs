using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Every length, separator and range the template shows staff and the parser checks against.
/// </summary>
[EditionFeature(Feature.Import)]
public static class ProductImportLimits
{
    /// <summary>Separates alternate prices, images and tags within a cell.</summary>
    public const char PipeSeparator = '|';

    /// <summary>Separates the two levels of a category path.</summary>
    public const char CategorySeparator = '>';

    /// <summary>Separates one variant pair from the next.</summary>
    public const char VariantPairSeparator = ';';

    /// <summary>Separates a variant pair's two values.</summary>
    public const char VariantValueSeparator = '=';

    /// <summary>The cell that says "this row carries only its pack".</summary>
    public const string PackSkippedToken = "(pack skipped)";

    /// <summary>The way a row's tax column says "this product has no tax group".</summary>
    public const string PlainProductToken = "(plain product)";

    /// <summary>The unit an empty unit column defaults to.</summary>
    public const string DefaultUnitCode = "piece";

    /// <summary>
    /// Each length below is a maximum, in characters, for one cell or one pipe-separated item.
    /// </summary>
    public const int NameLength = 200;

    /// <summary>
    /// The most distinct options one variant family may hold.
    /// </summary>
    public const int MostOptionsPerFamily = 200;

    public const int ReceiptNameLength = 40;

    public const int DescriptionLength = 2_000;

    public const int KitchenNameLength = 60;

    public const int WarrantyTermsLength = 500;

    public const int GenericNameLength = 120;

    public const int SaltCompositionLength = 300;

    public const int StrengthLength = 60;

    public const int DosageFormLength = 60;

    public const int ShelfLocationLength = 60;

    public const int StorageConditionsLength = 120;

    public const int ProductCodeLength = 64;

    public const int SkuLength = 64;

    public const int BarcodeLength = 80;

    public const int PictureLength = 520;

    public const int TagLength = 40;

    /// <summary>
    /// The most tags one pipe-separated tag cell may list.
    /// </summary>
    public const int TagCount = 20;

    public const int CategoryNameLength = 100;

    /// <summary>The two-level path the category column names: a group, then things in it.</summary>
    public const int CategoryDepth = 2;

    public const int BrandNameLength = 100;

    public const int TaxGroupLength = 64;

    public const int AttributeNameLength = 60;

    public const int AttributeValueLength = 60;

    /// <summary>The fixed number of variant pairs a row offers.</summary>
    public const int VariantPairs = 8;

    public const int UnitCodeLength = 32;

    /// <summary>
    /// A pack factor must be whole and in 2 to 1,000,000; a factor of 1 would only repeat the base
    /// unit.
    /// </summary>
    public const int MinimumPackFactor = 2;

    public const int MaximumPackFactor = 1_000_000;

    /// <summary>
    /// The ceiling for whole-number cells; 36,500 is about one hundred years counted in days.
    /// </summary>
    public const int MaximumWholeNumber = 36_500;

    /// <summary>The money ceiling.</summary>
    public const decimal MaximumMoney = 999_999_999_999m;

    /// <summary>The quantity ceiling.</summary>
    public const decimal MaximumQuantity = 1_000_000_000_000m;

    /// <summary>The percentage ceiling.</summary>
    public const decimal MaximumPercent = 1_000_000m;

    /// <summary>Money's precision, four decimals.</summary>
    public const int MoneyDecimals = 4;

    /// <summary>Quantity's, six decimals.</summary>
    public const int QuantityDecimals = 6;

    /// <summary>Percent's, two decimals.</summary>
    public const int PercentDecimals = 2;
}
