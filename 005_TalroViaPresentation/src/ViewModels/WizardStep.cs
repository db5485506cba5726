using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One page of a guided form.</summary>
/// <param name="Key">What the screen switches its page on.</param>
/// <param name="Title">The small label above the guidance.</param>
/// <param name="CanAdvance">Whether pressing Next is allowed right now. Left out where moving on cannot fail.</param>
/// <param name="PrimaryLabel">What the forward button says on this page. Left out where it should say the same as every other page.</param>
public sealed record WizardStep(string Key, ResourceKey Title, Func<bool>? CanAdvance = null, ResourceKey? PrimaryLabel = null);
