using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

/// <summary>What becomes of one option row when the panel's change is applied.</summary>
[EditionFeature(Feature.Variants)]
public enum OptionRowKind
{
    /// <summary>The option is made, or stays as it is.</summary>
    Kept,

    /// <summary>The option is new to a family being edited.</summary>
    Added,

    /// <summary>The option is taken away from the family.</summary>
    Removed,
}
