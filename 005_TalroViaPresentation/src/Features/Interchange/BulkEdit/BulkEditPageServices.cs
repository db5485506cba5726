using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The services and callbacks the bulk edit page is built from.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditPageServices(
    IBulkEditSources Sources,
    IBulkEditSetQuery Query,
    IBulkEditHistory History,
    Func<SaveBulkEditRequest, CancellationToken, Task<BulkEditCall>> Save,
    Func<UndoBulkEditRequest, CancellationToken, Task<BulkEditCall>> Undo,
    Func<SaveBulkEditRequest, IReadOnlyDictionary<string, string>, CancellationToken, Task<Guid?>> AskApprover,
    Func<BulkEditChooserLists> Lists,
    Func<IReadOnlyList<Guid>, IReadOnlyList<string>> NamesOf,
    Func<Task> PrepareColumns,
    Action ToggleMenus,
    DraftLeaveGuard DraftLeave,
    INotifier Notifier,
    TimeProvider Clock,
    IProductTaxRates? TaxRates = null,
    // Both are optional so a host that ships without the imports provider
    // can leave them unset.
    Func<ImportRecordsRequest, CancellationToken, Task<BulkEditImportsCall>>? ListImports = null,
    Func<bool>? CanListImports = null,
    // Optional: how a new bulk set is started, where the host offers it.
    Action? OpenBulkCreate = null,
    // Optional: the shop's business type, where the host knows it.
    Func<BusinessType>? ShopType = null);
