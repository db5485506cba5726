using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The one refund order: the returned lines, the reason, and where their worth goes back to –
/// a payment method, or store credit with its <see cref="Expiry"/> and the
/// <see cref="CreditCustomerUid"/> it is credited to.</summary>
public sealed record ReturnRefundRequest(Guid SaleUid, IReadOnlyList<ReturnedLine> Lines, string Reason,
    RefundMode Mode, Guid MethodUid, StoreCreditExpiry? Expiry = null, Guid CreditCustomerUid = default);
