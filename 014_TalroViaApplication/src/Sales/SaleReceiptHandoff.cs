using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Sales;
