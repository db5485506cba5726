using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// A label/value pair shown as a fact on the customer display.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class CustomerDisplayFact(string label, string value)
    : CustomerDisplayKeptItem<CustomerDisplayFact>
{
    private string _label = label;
    private string _value = value;

    public string Label { get => _label; internal set => Set(ref _label, value); }
    public string Value { get => _value; internal set => Set(ref _value, value); }

    /// <summary>
    /// Both are compared ordinally through Set; an unchanged pair raises nothing.
    /// </summary>
    internal override void CopyFrom(CustomerDisplayFact other)
    {
        Label = other.Label;
        Value = other.Value;
    }
}
