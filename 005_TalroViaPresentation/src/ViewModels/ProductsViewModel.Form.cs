using System.Collections.ObjectModel;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The form's own state: the services it speaks through, the pick lists it offers, and the values
/// the operator types.
/// </summary>
public sealed partial class ProductsViewModel
{
    /// <summary>Resolves the form's text in the current language.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>How the form writes numbers, money and dates.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>Asks before a destructive step, such as resetting the levels.</summary>
    public ConfirmationGate Confirm { get; }

    /// <summary>The inline box that makes a category from the category picker.</summary>
    public InlineCreateField NewCategory { get; }

    /// <summary>The inline box that makes a brand from the brand picker.</summary>
    public InlineCreateField NewBrand { get; }

    /// <summary>The page's keyboard shortcuts: save and the variants fill-down.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The tags the product carries, as chips.</summary>
    public TokenListEditorViewModel TagsEditor { get; }

    /// <summary>The unit codes the unit picker offers.</summary>
    public ObservableCollection<string> Units { get; }

    /// <summary>The units the unit picker offers, with their names.</summary>
    public ObservableCollection<UnitChoiceViewModel> UnitChoices { get; }

    /// <summary>The categories the category picker offers; the first is "no category".</summary>
    public ObservableCollection<CategoryChoiceViewModel> Categories { get; }

    /// <summary>The brands the brand picker offers; the first is "no brand".</summary>
    public ObservableCollection<CategoryChoiceViewModel> Brands { get; }

    /// <summary>The kinds the kind switch offers.</summary>
    public ObservableCollection<ProductKindChoiceViewModel> Kinds { get; }

    /// <summary>The barcodes on the product, saved and staged.</summary>
    public ObservableCollection<BarcodeChipViewModel> BarcodeRows { get; }

    /// <summary>The chosen category.</summary>
    public CategoryChoiceViewModel Category
    {
        get => category;
        set => category = value;
    }

    /// <summary>The chosen brand.</summary>
    public CategoryChoiceViewModel Brand { get; set; }
}
