namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the measured-code call-and-response screen reads from the translation
/// channel. Every string on that
/// screen is kept in one table; none is a literal in markup.
/// </summary>
public static class TelephoneStringKeys
{
    /// <summary>The key naming group <c>group</c> of the seven a response has.</summary>
    public static ResourceKey CheckGroup(int group)
    {
        // A response has a fixed number of groups, so an index outside them
        // is a keying error.
        return group switch
        {
            1 => CheckGroup1,
            2 => CheckGroup2,
            3 => CheckGroup3,
            4 => CheckGroup4,
            5 => CheckGroup5,
            6 => CheckGroup6,
            7 => CheckGroup7,
            _ => throw new ArgumentOutOfRangeException(nameof(group), group,
                "A response has seven groups."),
        };
    }

    /// <summary>
    /// The heading key on the Setup screen. Its wording lives only in the translation table, like
    /// every other string on this screen.
    /// </summary>
    public static readonly ResourceKey SetupHeading = ResourceKey.For("access.phone.setup.heading");

    /// <summary>The Setup screen's statement of the mechanism.</summary>
    public static readonly ResourceKey SetupLine = ResourceKey.For("access.phone.setup.line");

    /// <summary>The key-swap path names itself for what it does: an activation.</summary>
    public static readonly ResourceKey ActivateLine = ResourceKey.For("access.phone.activate.line");

    /// <summary>The response field's caption.</summary>
    public static readonly ResourceKey ResponseLabel = ResourceKey.For("access.phone.response.label");

    /// <summary>The example drawn in a response field that is not filled.</summary>
    public static readonly ResourceKey ResponsePlaceholder = ResourceKey.For("access.phone.response.placeholder");
    /// <summary>
    /// Submit and SubmitSetup are separate keys, so the sign-in path and the Setup path can word
    /// their buttons differently.
    /// </summary>
    public static readonly ResourceKey Submit = ResourceKey.For("access.phone.submit");
    public static readonly ResourceKey SubmitSetup = ResourceKey.For("access.phone.submit_setup");

    /// <summary>The Setup screen's way back to the sign-in form.</summary>
    public static readonly ResourceKey Back = ResourceKey.For("access.phone.back");

    /// <summary>
    /// CopyCode is the button and CodeCopied is the confirmation after it. They are separate keys
    /// so that each can be translated on its own.
    /// </summary>
    public static readonly ResourceKey CopyCode = ResourceKey.For("access.phone.copy_code");
    public static readonly ResourceKey CodeCopied = ResourceKey.For("access.phone.code_copied");

    /// <summary>
    /// The refusal plain: it never names the check, the
    /// held value, the produced value, or a difference.
    /// </summary>
    public static readonly ResourceKey Wrong = ResourceKey.For("access.phone.wrong");

    /// <summary>
    /// The incomplete refusal (section 21.2), separate from Wrong so a
    /// hesitation and an error are told apart.
    /// </summary>
    public static readonly ResourceKey Incomplete = ResourceKey.For("access.phone.incomplete");

    /// <summary>The burn's terminal message.</summary>
    public static readonly ResourceKey Burned = ResourceKey.For("access.phone.burned");

    /// <summary>
    /// These keys belong to the Setup path. Keep them under the access.phone.setup prefix so they
    /// stay grouped with SetupHeading and SetupLine.
    /// </summary>
    public static readonly ResourceKey SetupClosed = ResourceKey.For("access.phone.setup.closed");
    public static readonly ResourceKey SetupMessage = ResourceKey.For("access.phone.setup.message");

    /// <summary>The failed gate's reply on the key-swap path.</summary>
    public static readonly ResourceKey SetupUnavailable = ResourceKey.For("access.phone.setup.unavailable");
    /// <summary>
    /// The Setup path's in-progress wording, kept apart from SetupClosed and SetupMessage.
    /// </summary>
    public static readonly ResourceKey SetupFinishing = ResourceKey.For("access.phone.setup.finishing");

    /// <summary>
    /// One key per group, read in order; the group's spoken name is
    /// "Group one", "Group two" and so on.
    /// </summary>
    public static readonly ResourceKey CheckGroup1 = ResourceKey.For("access.phone.check_group.1");
    /// <summary>
    /// CheckGroup maps 1 to 7 onto these fields. Adding or removing a group means changing that
    /// switch and its message too.
    /// </summary>
    public static readonly ResourceKey CheckGroup2 = ResourceKey.For("access.phone.check_group.2");
    public static readonly ResourceKey CheckGroup3 = ResourceKey.For("access.phone.check_group.3");
    public static readonly ResourceKey CheckGroup4 = ResourceKey.For("access.phone.check_group.4");
    public static readonly ResourceKey CheckGroup5 = ResourceKey.For("access.phone.check_group.5");
    public static readonly ResourceKey CheckGroup6 = ResourceKey.For("access.phone.check_group.6");
    public static readonly ResourceKey CheckGroup7 = ResourceKey.For("access.phone.check_group.7");
}
