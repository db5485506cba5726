/*
 * Holds the StartMasterPC window's resource keys, each built once by ResourceKey.For from a dotted
 * id under "masterpc.". The groups cover the list of found computers, the code entry, the pairing
 * outcomes, the connecting stages, the connected state, checking activation again, the register
 * name and a restart note. The keys are only ids: the words come from the catalogs through the
 * localiser. Changing an id without changing the catalogs leaves that key missing when it is
 * resolved.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The StartMasterPC window's words.
/// </summary>
public static class MasterPcStringKeys
{
    /// <summary>The window's heading.</summary>
    public static readonly ResourceKey Heading = ResourceKey.For("masterpc.heading");
    public static readonly ResourceKey Lede = ResourceKey.For("masterpc.lede");
    public static readonly ResourceKey ListLabel = ResourceKey.For("masterpc.list.label");
    /// <summary>
    /// The row line has a second form whose id marks a row with no shop. Choosing between the two
    /// is left to the code that draws the list.
    /// </summary>
    public static readonly ResourceKey RowLine = ResourceKey.For("masterpc.list.row_line");
    public static readonly ResourceKey RowLineNoShop = ResourceKey.For("masterpc.list.row_line_no_shop");
    /// <summary>
    /// Two list states share the list prefix with the rows.
    /// </summary>
    public static readonly ResourceKey Searching = ResourceKey.For("masterpc.list.searching");
    public static readonly ResourceKey NoneFound = ResourceKey.For("masterpc.list.none_found");
    /// <summary>
    /// The label, hint and placeholder share the masterpc.code prefix, grouping the words around
    /// the code entry.
    /// </summary>
    public static readonly ResourceKey CodeLabel = ResourceKey.For("masterpc.code.label");
    public static readonly ResourceKey CodeHint = ResourceKey.For("masterpc.code.hint");
    public static readonly ResourceKey CodePlaceholder = ResourceKey.For("masterpc.code.placeholder");
    public static readonly ResourceKey Connect = ResourceKey.For("masterpc.connect");

    /// <summary>The wrong-code denial.</summary>
    public static readonly ResourceKey CodeWrong = ResourceKey.For("masterpc.outcome.code_wrong");

    // The reasons a pairing attempt can fail.
    public static readonly ResourceKey TooManyTries = ResourceKey.For("masterpc.outcome.too_many_tries");
    /// <summary>
    /// Every failure reason sits under masterpc.outcome, as does CodeWrong above.
    /// </summary>
    public static readonly ResourceKey Expired = ResourceKey.For("masterpc.outcome.expired");
    public static readonly ResourceKey NotValidLicence = ResourceKey.For("masterpc.outcome.not_valid_licence");
    public static readonly ResourceKey AlreadyPaired = ResourceKey.For("masterpc.outcome.already_paired");
    public static readonly ResourceKey CodeMalformed = ResourceKey.For("masterpc.outcome.code_malformed");
    public static readonly ResourceKey CannotPair = ResourceKey.For("masterpc.outcome.cannot_pair");
    /// <summary>
    /// ChooseFirst also uses the outcome prefix, though its name reads as a prompt.
    /// </summary>
    public static readonly ResourceKey ChooseFirst = ResourceKey.For("masterpc.outcome.choose_first");

    /// <summary>
    /// The connecting heading, then three stage keys, declared here in the order code, licence,
    /// preparing.
    /// </summary>
    public static readonly ResourceKey ConnectingHeading = ResourceKey.For("masterpc.connecting.heading");
    public static readonly ResourceKey StageCode = ResourceKey.For("masterpc.connecting.stage_code");
    public static readonly ResourceKey StageLicence = ResourceKey.For("masterpc.connecting.stage_licence");
    public static readonly ResourceKey StagePreparing = ResourceKey.For("masterpc.connecting.stage_preparing");
    /// <summary>
    /// The connected heading, its line, a pending form and the sign-in word.
    /// </summary>
    public static readonly ResourceKey ConnectedHeading = ResourceKey.For("masterpc.connected.heading");
    public static readonly ResourceKey ConnectedLine = ResourceKey.For("masterpc.connected.line");
    public static readonly ResourceKey ConnectedPending = ResourceKey.For("masterpc.connected.pending");
    public static readonly ResourceKey SignIn = ResourceKey.For("masterpc.connected.sign_in");

    public static readonly ResourceKey ActivateClientStatus = ResourceKey.For("masterpc.activate.status");
    public static readonly ResourceKey ActivateClientLine = ResourceKey.For("masterpc.activate.line");
    public static readonly ResourceKey CheckAgain = ResourceKey.For("masterpc.activate.check_again");
    /// <summary>
    /// These ids end activate.unreachable and activate.not_yet, not a check_again prefix. Search
    /// the catalogs by id rather than by field name.
    /// </summary>
    public static readonly ResourceKey CheckAgainUnreachable = ResourceKey.For("masterpc.activate.unreachable");
    public static readonly ResourceKey CheckAgainNotYet = ResourceKey.For("masterpc.activate.not_yet");

    /// <summary>
    /// The id is masterpc.register.name, not a client prefix.
    /// </summary>
    public static readonly ResourceKey ClientRegisterName = ResourceKey.For("masterpc.register.name");

    /// <summary>
    /// Pairs with RestartBody below for the restart note.
    /// </summary>
    public static readonly ResourceKey RestartHeading = ResourceKey.For("masterpc.restart.heading");

    /// <summary>The restart note's body.</summary>
    public static readonly ResourceKey RestartBody = ResourceKey.For("masterpc.restart.body");
}
