using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Procurement;
// کیفیت لیست خرید — «اطلاعات بیشتر»: «آیتم اول و تعداد خطوط».
// تعداد خطوط همان <see cref="PurchaseBillItems.LineCount"/>؛
// در هر خطی که به‌کالایی دارای سند پیوند یافته، دریافت آن کالا + تفاوت فاکتورِ تأمین‌کننده با دریافت.

// ══════ «آیتم‌های فاکتور» در «اطلاعات بیشتر» ══════
//   • همان LineCount + شماره سند ("توضیحات" خط)
//   • «(یک کالا)» وقتی LineCount = 1. شروع از همین خطِ اول.
[EditionFeature(Feature.ProcurementBuyerMin)]
public sealed record PurchaseBillItems(string FirstItem, int LineCount, int DeviceCount);

// یک خطِ فاکتورِ تأمین‌کننده + دریافت آن کالا (در صورت پیوند).
[EditionFeature(Feature.ProcurementBuyerMin)]
public sealed record PurchaseBillLineView(
    Guid LineUid, int LineNo,
    // null برای کالایی که بیرون از این سند دریافت شده و به این خط پیوند داده شده.
    Guid? ReceiptUid,
    Guid ProductUid, string ProductName,
    // ══════ «فروشنده» در تب «آیتم‌های فاکتور» ══════
    // ستون‌های خط از هم جدایند (هیچ مبلغی با * به تعداد ضرب نمی‌شود):
    //   تعداد | قیمت | بسته‌بندی | تخفیف | جمع
    Quantity Quantity, Money UnitCost, Money Discount, Money LineTotal,
    // دریافتِ پیوندشده («تفاوت» = تأمین‌کننده − دریافت).
    Money? ReceiptUnitCost, Money? ReceiptLineTotal,
    // بستهٔ نوشته‌شده روی سطر تأمین‌کننده که رسید آن را تأیید کرده.
    WrittenPack Pack = default)
{
    // مفهوم #7: «تفاوت جمع خط»؛ بدون دریافتِ پیوندشده صفر است.
    public Money Difference
        => ReceiptLineTotal is { } receiptLineTotal
            ? LineTotal - receiptLineTotal
            : Money.Zero(LineTotal.Currency);
}

// مفهوم #8: «پرداختی‌های ثبت‌شده در این فاکتور». اطلاعات صرفاً نمایشی است؛
// دستگاه در این قلمرو پرداختی ثبت نمی‌کند.
[EditionFeature(Feature.ProcurementBuyerMin)]
public sealed record PurchaseBillPayment(
    Guid PaymentUid, string DocumentNumber, Money Amount,
    DateTimeOffset OccurredAtUtc, bool IsVoided,
    // فاز چهارم — «توضیحات» هر ثبت: این ثبت غیرنقدی است.
    bool IsCredit = false);
