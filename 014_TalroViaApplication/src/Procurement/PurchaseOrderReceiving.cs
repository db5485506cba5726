using TalroVia.Application.Security;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Procurement;
