namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Keys the Users section reaches outside its own area (the shared "say what
/// you are doing and what it changes" rule): the "the changes you make
/// here" note a sign-in change confirms through.
/// </summary>
public static class UsersStringKeys
{
    /// <summary>"The change to {Name}'s details was saved." - the note a save
    /// that changes how someone signs in or what they can do confirms with.</summary>
    public static readonly ResourceKey SignInDefault = ResourceKey.For("users.signin.default");

    /// <summary>"signing in has been turned off here, so one can be set from
    /// here too" - the sentence {Consequence} is built from when the change
    /// being saved leaves someone with neither a password nor a PIN, so there
    /// IS something true about signing in to say.</summary>
    public static readonly ResourceKey SignInDefaultNeedsPin = ResourceKey.For("users.signin.default.needs-pin");

    /// <summary>"{Name} can no longer sign into the counter until a password or
    /// PIN is set, which can be done here." - the confirmation's own line for
    /// the change that leaves someone with neither, told as the consequence it
    /// is rather than as a rule being refused.</summary>
    public static readonly ResourceKey SignInConsequence = ResourceKey.For("users.signin.consequence");

    /// <summary>"the areas they ticked" - `{Areas}` inside that same line, for a
    /// change given ticked roles: the consequence built from the areas
    /// themselves instead of the anonymous "role".</summary>
    public static readonly ResourceKey SignInConsequenceAreas = ResourceKey.For("users.signin.consequence.areas");

    /// <summary>The confirmation's own line for a change of how someone signs
    /// in, a whole sentence each rather than "with" pieced together or left off.
    /// {Name} and {Areas} are the same values the sentences above use.</summary>
    public static readonly ResourceKey SignsInWithBoth = ResourceKey.For("users.signs-in-with.both");
    /// <summary>"{Name} signs in with a password – with the areas they ticked."</summary>
    public static readonly ResourceKey SignsInWithPassword = ResourceKey.For("users.signs-in-with.password");
    /// <summary>"{Name} signs in with a PIN – with the areas they ticked."</summary>
    public static readonly ResourceKey SignsInWithPin = ResourceKey.For("users.signs-in-with.pin");
    /// <summary>"{Name} cannot sign in – with the areas they ticked." - a change
    /// accepted for someone with nothing to sign in with.</summary>
    public static readonly ResourceKey SignsInWithNothing = ResourceKey.For("users.signs-in-with.nothing");
}
