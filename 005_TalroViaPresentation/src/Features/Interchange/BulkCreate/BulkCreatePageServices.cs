using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using AvaloniaControl = Avalonia.Controls.Control;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The delegate-like services the bulk-create page needs, gathered into one record.
/// </summary>
[EditionFeature(global::TalroVia.Core.Editions.Feature.DataInterchange)]
public sealed record BulkCreatePageServices(
    Func<BulkCreateAccess> ReadAccess,
    Func<BulkCreateCheckRequest, CancellationToken, Task<BulkCreateCheckCall>> Check,
    Func<BulkCreateRequest, CancellationToken, Task<BulkCreateRunCall>> Create,
    Func<string> PieceUnitName,
    Action ToggleMenus,
    DraftLeaveGuard DraftLeave,
    INotifier Notifier,
    ImportRecordActions RecordActions,
    Func<Task> PrepareColumns,
    Func<IReadOnlyDictionary<string, decimal>>? ReadCategoryTaxes = null,
    Func<BulkCreateChoiceLists>? ReadChoices = null,
    Func<BulkCreateSuggestRequest, CancellationToken, Task<BulkCreateSuggestCall>>? SuggestFromLibrary = null,
    Func<BulkCreateOptionVocabulary>? ReadOptionVocabulary = null,
    Func<IBulkCreateOptionsPanel>? CreateOptionsPanel = null,
    Func<IBulkCreateOptionsPanel, AvaloniaControl>? BuildOptionsView = null,
    Func<BulkCreatePurchaseLists>? ReadPurchaseLists = null,
    Func<Guid>? NewRunKey = null,
    Func<BulkCreatePurchaseTerms, IReadOnlyList<BulkCreatePurchaseLine>, CancellationToken, Task<BulkCreatePurchaseOutcome>>? RetryPurchase = null,
    SupplierEditorViewModel? SupplierPanel = null,
    Func<bool>? MayCreateSupplier = null,
    IFundsGuidance? FundsGuidance = null,
    Func<bool>? MayViewBalances = null);
