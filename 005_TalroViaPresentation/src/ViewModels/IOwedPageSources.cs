/*
 * Synchronous sources for the owed page: receive ways, pay accounts, and the Money balance of an
 * account given by Guid.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.Expenses)]
public interface IOwedPageSources
{
    IReadOnlyList<OwedReceiveWay> ReceiveWays();

    IReadOnlyList<OwedPayAccount> PayAccounts();

    Money BalanceOf(Guid accountUid);
}
