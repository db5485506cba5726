using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// A labelled figure on the customer display, optionally marked as a
/// benefit.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class CustomerDisplayFigure(
    string label, string value, bool isBenefit = false)
    : CustomerDisplayKeptItem<CustomerDisplayFigure>
{
    /// <summary>
    /// Constructor values go straight into the fields without notifying, as nothing can be
    /// listening yet.
    /// </summary>
    private string _label = label;
    private string _value = value;
    private bool _isBenefit = isBenefit;

    public string Label { get => _label; internal set => Set(ref _label, value); }
    public string Value { get => _value; internal set => Set(ref _value, value); }

    /// <summary>True for a benefit line.</summary>
    public bool IsBenefit { get => _isBenefit; internal set => Set(ref _isBenefit, value); }

    /// <summary>
    /// Only changed values notify, so refreshing a kept figure with the same content stays silent.
    /// </summary>
    internal override void CopyFrom(CustomerDisplayFigure other)
    {
        Label = other.Label;
        Value = other.Value;
        IsBenefit = other.IsBenefit;
    }
}
