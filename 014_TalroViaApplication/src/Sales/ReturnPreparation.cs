namespace TalroVia.Application.Sales;

using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;


/// <summary>A prepared return: its refusal, or the original sale, session, lines, restock and value.</summary>
internal readonly record struct ReturnPreparation(
    ReturnOutcome? Refusal,
    SaleHistoryDocument Original,
    Guid Session,
    List<ReturnLine> Lines,
    List<ReturnRestock> Restock,
    Money Goods,
    Money Tax);
