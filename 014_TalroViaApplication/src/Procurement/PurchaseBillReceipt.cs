using System.Collections.Immutable;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;
// ══════ «اطلاعات بیشتر» فاکتور دستی ══════
//   مبلغ پرداختی تأمین‌کننده/دستگاه؛ تاریخ و ساعت ثبت + کاربر؛ موضوع.
//   تغییرات=[]  (فاکتور دستی پس از ثبت تغییر ندارد: دکمه غیرفعال).
[EditionFeature(Feature.ProcurementBuyerMin)]
public sealed record PurchaseBillReceipt(
    Guid ReceiptUid, string DocumentNumber, DateTimeOffset ReceivedAtUtc, Money Total);
