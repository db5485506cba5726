using System.Collections.Generic;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// بطاقة الجهاز — Device Passport — لقطة قراءة موحّدة لجهاز بعينه في المخزون،
/// لا تحمل منطق حفظ، وإنما تُعرض ويُحسب منها ما يخصّ الضمان.
/// </summary>
[EditionFeature(Feature.IMEITracking)]
public sealed record DevicePassport
{
    /// <summary>هويّة الجهاز في الدفتر.</summary>
    public required Guid SerialUid { get; init; }

    /// <summary>رموز قراءة الجهاز للمسح — باركود وIMEI ومسلسل.</summary>
    public required IReadOnlyList<DeviceCode> Codes { get; init; }

    /// <summary>هويّة المنتج أو المتغيّر في الدفتر.</summary>
    public required Guid ProductUid { get; init; }

    /// <summary>اسم المنتج خاماً بلا صيغة.</summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>كود المنتج — SKU — خاماً.</summary>
    public string ProductSku { get; init; } = string.Empty;

    /// <summary>
    /// اسم المنتج الأب إن كان الصنف متغيراً — يُعرض الاسمان سويّاً «أب · متغيّر».
    /// فارغٌ حين يكون الصنف منتجاً مستقلاً.
    /// </summary>
    public string ParentProductName { get; init; } = string.Empty;

    /// <summary>مفتاح المتغيّر.</summary>
    public string VariantKey { get; init; } = string.Empty;

    /// <summary>
    /// تسمية المتغيّر الخامة — «أزرق · 128GB» — لا صيغة فيها، تنميقُها للطبقة العارضة.
    /// فارغةٌ حين يكون الصنف منتجاً مستقلاًّ.
    /// </summary>
    public string VariantLabel { get; init; } = string.Empty;

    /// <summary>اسم الموظّف الذي تحقّق من رقم IMEI — خام، وفارغٌ حين لم يُسجَّل.</summary>
    public string ImeiCheckedByName { get; init; } = string.Empty;

    /// <summary>نوع الجهاز.</summary>
    public DeviceType DeviceType { get; init; }

    /// <summary>الحالة الحاليّة للجهاز في السجل.</summary>
    public required SerialState State { get; init; }

    /// <summary>آخر موقع معروف من المخزون.</summary>
    public Guid? LocationUid { get; init; }

    /// <summary>اسم الموقع حين يكون متاحاً.</summary>
    public string LocationName { get; init; } = string.Empty;

    /// <summary>السعر الحالي من المتغيّر أو المنتج.</summary>
    public Money? Price { get; init; }

    /// <summary>الحدّ الأدنى للسعر.</summary>
    public Money? MinPrice { get; init; }

    /// <summary>تكلفة الجهاز حين تكون معروفة.</summary>
    public Money? Cost { get; init; }

    /// <summary>خانات الجهاز الناقصة — من السعر أو الحدّ الأدنى أو التكلفة.</summary>
    public DeviceGaps Gaps { get; init; }

    /// <summary>منتج الجهاز موسوم بأنّه ناقص.</summary>
    public bool ProductIsIncomplete { get; init; }

    /// <summary>خانات التسعير الناقصة في منتج الجهاز.</summary>
    public ProductGaps ProductGaps { get; init; }

    /// <summary>التكلفة موروثةٌ من دفعةٍ سابقة.</summary>
    public bool CostCarriedOver { get; init; }

    /// <summary>التكلفة مثبتةٌ من البخس يوم الاستلام.</summary>
    public bool CostFixedByTradeIn { get; init; }

    /// <summary>حالة الجهاز المادية حين دخل الدفتر — إن سُجّلت.</summary>
    public DeviceCondition? Condition { get; init; }

    /// <summary>سعة البطارية كنسبةٍ مئويةٍ — إن سُجّلت.</summary>
    public int? Battery { get; init; }

    /// <summary>دورات البطارية — إن سُجّلت.</summary>
    public int? Cycles { get; init; }

    /// <summary>وقائع الجهاز.</summary>
    public DeviceFacts Facts { get; init; } = DeviceFacts.Empty;

    /// <summary>ملاحظة تخصّ قطعة الجهاز الحالية نفسها.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>نسخ الضمان التي تغطّي الجهاز.</summary>
    public IReadOnlyList<WarrantyCopy> Covers { get; init; } = [];

    /// <summary>مصدر <see cref="Covers"/>.</summary>
    public DeviceCoversSource CoversFrom { get; init; } = DeviceCoversSource.None;

    /// <summary>هويّة البيع الذي أتت منه التغطية إن وُجد.</summary>
    public Guid? CoversSaleUid { get; init; }

    /// <summary>رقم البيع الذي أتت منه التغطية.</summary>
    public string CoversSaleNumber { get; init; } = string.Empty;

    /// <summary>شروط الضمان.</summary>
    public string CoverTerms { get; init; } = string.Empty;

    /// <summary>ضمانات المنتج المعرّفة.</summary>
    public IReadOnlyList<WarrantyCover> ProductCovers { get; init; } = [];

    /// <summary>ضمان البيع الأخير إن وُجد.</summary>
    public SoldWarranty? LastSale { get; init; }

    /// <summary>أسطر الضمان للجهاز في يوم <paramref name="today"/>: من البيع الأخير إن كان مبيعاً،
    /// وإلا من ضمانات المنتج.</summary>
    public IReadOnlyList<DeviceCoverLine> CoverLinesOn(DateOnly today)
    {
        // Both checks must hold to use sale lines. A device in the Sold state with no LastSale
        // falls through to the product-cover lines below. A device with a LastSale but any other
        // state also ignores the sale.
        if (State == SerialState.Sold && LastSale is { } last)
            return DeviceWarranty.LinesForSold(last, Facts, today);
        // Condition is passed only on this path. Sold lines are built from the recorded sale and
        // the facts alone.
        return DeviceWarranty.LinesForHeld(ProductCovers, Condition, Facts, today);
    }

    /// <summary>سؤال الضمان عند الاستلام مبنيّاً من ضمانات المنتج.</summary>
    public DeviceWarrantyAsk WarrantyAsk => DeviceWarranty.AskedAtIntake(ProductCovers, true);

    /// <summary>نهايات الضمان المعبّأة مسبقاً من البيع الأخير، وفارغة إن لم يوجد.</summary>
    public IReadOnlyDictionary<string, DateOnly> PrefillCoverEndsOn(DateOnly today)
    {
        // With no last sale, a new empty dictionary is returned on each call, never null. Product
        // covers alone give no prefill here, even when ProductCovers is not empty.
        if (LastSale is not { } last)
            return new Dictionary<string, DateOnly>();
        // ProductCovers goes along with the sale, so the prefill is read against the product's
        // current covers rather than the sale alone.
        return DeviceWarranty.PrefillFromLastSale(last, ProductCovers, today);
    }

    /// <summary>أبعد نهاية لكلّ ضمان منتج، مع ضمان العلامة تحت المفتاح «@brand».</summary>
    public IReadOnlyDictionary<string, DateOnly> LatestCoverEndsOn(DateOnly today)
    {
        // Only covers whose For is Product are kept. Names are trimmed and compared ordinally, so
        // "Screen" and "screen " count as the same key only after trimming, while case still
        // differs. Two product covers whose trimmed names match make ToDictionary throw
        // ArgumentException, so names must be unique per product after trimming.
        var contracts = ProductCovers
            .Where(static cover => cover.For == WarrantyCoverFor.EveryDevice)
            .ToDictionary(static cover => cover.Name.Trim(), cover => DeviceWarranty.MaxEnd(cover, today),
                StringComparer.Ordinal);
        // The indexer runs after the product covers are added, so the brand end always wins the
        // "@brand" key. It overwrites a product cover whose trimmed name is "@brand" rather than
        // throwing. The brand end comes from PlainBrandCover, not from any entry in ProductCovers.
        contracts["@brand"] = DeviceWarranty.MaxEnd(DeviceWarranty.PlainBrandCover, today);
        // The result always has at least the "@brand" entry, even when ProductCovers is empty.
        return contracts;
    }
}
