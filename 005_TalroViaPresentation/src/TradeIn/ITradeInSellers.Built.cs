/*
 * Trade-in seller access, tagged with the IntakeDetails edition feature attribute. It lists
 * sellers, reads the TradeInCnic on file for a customer, finds one seller by customer uid, and
 * creates a customer from a name and phone number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.TradeIn;

[EditionFeature(Feature.IntakeDetails)]
public interface ITradeInSellers
{
    /// <summary>
    /// A synchronous property, so it can be read without awaiting anything.
    /// </summary>
    bool CanCreate { get; }

    Task<IReadOnlyList<TradeInSeller>> ListAsync(CancellationToken cancellationToken);

    Task<TradeInCnic> CnicOnFileAsync(Guid customerUid, CancellationToken cancellationToken);

    Task<TradeInSeller> FindAsync(Guid customerUid, CancellationToken cancellationToken);

    Task<TradeInCustomerCreation> CreateAsync(
        string name,
        string phone,
        CancellationToken cancellationToken);
}
