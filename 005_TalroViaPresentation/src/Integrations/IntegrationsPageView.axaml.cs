using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Integrations;

/// <summary>The Integrations page: the card-tax authority cards, each with its coming-soon notice.</summary>
[EditionFeature(Feature.Integrations)]
public sealed partial class IntegrationsPageView : UserControl
{
    /// <summary>
    /// The parameterless constructor leaves DataContext unset, so the bindings resolve only once a
    /// model is assigned.
    /// </summary>
    public IntegrationsPageView()
    {
        InitializeComponent();
    }

    public IntegrationsPageView(IntegrationsPageViewModel model) : this()
    {
        // A null model is rejected before it can become the DataContext.
        ArgumentNullException.ThrowIfNull(model);
        DataContext = model;
    }
}
