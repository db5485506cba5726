using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>The post-type consequence, with the lists that make it specific.</summary>
public sealed class BusinessConsequenceViewModel
{
    /// <summary>
    /// Lists are kept as given; either may be empty, which HasLists reports.
    /// </summary>
    public BusinessConsequenceViewModel(ConsequenceDialogViewModel dialog, string changesHeading,
        IReadOnlyList<DoDontItem> changes, string keepsHeading, IReadOnlyList<DoDontItem> keeps, string cancelKey)
    {
        Dialog = dialog;
        ChangesHeading = changesHeading;
        Changes = changes;
        KeepsHeading = keepsHeading;
        Keeps = keeps;
        CancelKey = cancelKey;
    }

    public ConsequenceDialogViewModel Dialog { get; }
    /// <summary>The responsibilities that change.</summary>
    public string ChangesHeading { get; }
    public IReadOnlyList<DoDontItem> Changes { get; }
    /// <summary>What the choice keeps.</summary>
    public string KeepsHeading { get; }
    public IReadOnlyList<DoDontItem> Keeps { get; }
    public string CancelKey { get; }
    /// <summary>Whether either list has anything to show.</summary>
    public bool HasLists => Changes.Count > 0 || Keeps.Count > 0;
}
