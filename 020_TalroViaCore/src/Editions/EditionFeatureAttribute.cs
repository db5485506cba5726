namespace TalroVia.Core.Editions;

/// <summary>
/// Marks a seam — a handler, service class or provider — that a Pro licence swaps out, so the
/// split between the two editions is greppable as data rather than left to comments and
/// convention.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum
    | AttributeTargets.Interface | AttributeTargets.Delegate,
    AllowMultiple = false,
    Inherited = false)]
public sealed class EditionFeatureAttribute(Feature feature) : Attribute
{
    /// <summary>Which Pro licence the marked seam provides.</summary>
    public Feature Feature { get; } = feature;
}
