using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One inner tab on the Owed page. <see cref="Count"/> and
/// <see cref="Content"/> are evaluated on demand; <see cref="Key"/> is
/// the tab's selection identity.
/// </summary>
[EditionFeature(Feature.OwedInbox)]
public sealed record OwedPageTab(
    string Key,
    ResourceKey Title,
    Func<int> Count,
    Func<Control> Content,
    Func<bool> IsAllowed,
    Func<CancellationToken, Task>? Load = null);

/// <summary>
/// One choice in the settlement dialog's receive selector — a payment
/// method whose money lands on a chosen account. <see cref="Kind"/>
/// colours its chip.
/// </summary>
[EditionFeature(Feature.OwedInbox)]
public sealed record OwedReceiveWay(
    Guid MethodUid,
    string Name,
    int AccountCode,
    Guid? AccountUid,
    string? AccountName,
    AccountKindIcon Kind);

/// <summary>
/// One choice in the owe dialog's pickers — where the money comes from
/// or which debt card the marker goes on. <see cref="IsCash"/> marks the
/// cash method.
/// </summary>
[EditionFeature(Feature.OwedInbox)]
public sealed record OwedPayAccount(
    Guid Uid,
    string Name,
    string Detail,
    AccountKindIcon Kind,
    bool IsCash);
