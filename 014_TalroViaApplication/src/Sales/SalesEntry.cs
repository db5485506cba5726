using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>The user's standing for opening the NEW TRANSACTION screen, with the reason when closed.</summary>
public enum SalesEntry { OpenSales = 1, OpenRegisterFirst = 2, ElsewhereByPermission = 3 }
