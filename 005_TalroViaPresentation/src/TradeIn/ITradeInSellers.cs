/*
 * Declares the trade-in seller source, which lists, finds and creates seller customers and reads a
 * CNIC on file. It also declares refusal reasons for customers and for products. All three types
 * carry the Devices edition feature attribute.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.TradeIn;

[EditionFeature(Feature.Devices)]
public interface ITradeInSellers
{
    bool CanCreate { get; }

    Task<IReadOnlyList<TradeInSeller>> ListAsync(CancellationToken cancellationToken);

    Task<TradeInCnic> CnicOnFileAsync(Guid customerUid, CancellationToken cancellationToken);

    Task<TradeInSeller> FindAsync(Guid customerUid, CancellationToken cancellationToken);

    Task<TradeInCustomerCreation> CreateAsync(string name, string phone, CancellationToken cancellationToken);
}

[EditionFeature(Feature.Devices)]
public enum TradeInCustomerRefusal
{
    /// <summary>
    /// None is zero in both refusal enums, so a default value means no refusal.
    /// </summary>
    None = 0,
    Denied = 1,
    PhoneTaken = 2,
    Incomplete = 3,
    Failed = 4,
}

[EditionFeature(Feature.Devices)]
public enum TradeInProductRefusal
{
    None = 0,
    Denied = 1,
    NameRequired = 2,
    NoUnit = 3,
    Failed = 4,
    NotATradeInDevice = 5,
}
