using TalroVia.Application.Security;

namespace TalroVia.Application.Settings;

/// <summary>
/// One catalogued setting: its identity, how it is read and written, where it may live on the scope ladder,
/// the permission that may set it, and how large a change to it is.
/// </summary>
public abstract class SettingDefinition
{
    /// <summary>The dotted key — e.g. <c>documents.till_prefix</c> — that a stored value is recorded under.</summary>
    public string Id { get; }

    /// <summary>The kind of value this setting reads and writes.</summary>
    public SettingValueKind Kind { get; }

    /// <summary>The screen the setting is shown under.</summary>
    public SettingGroup Group { get; }

    /// <summary>
    /// For a choice setting, the exact strings a stored value is allowed to hold; empty for any other setting.
    /// </summary>
    public IReadOnlyList<string> Options { get; }

    /// <summary>True when the setting is a choice from a catalogued list rather than a free value.</summary>
    public bool IsChoice => Options.Count > 0;

    /// <summary>
    /// The narrowest level the setting may be stored at — <see cref="SettingScope.Business"/> for a Company Pref, <see cref="SettingScope.Branch"/> for
    /// a Local Pref, <see cref="SettingScope.Register"/> for Register-only, <see cref="SettingScope.User"/> for a person's own preference.
    /// <para>
    /// A setting may not be stored narrower than this.
    /// </para>
    /// </summary>
    public SettingScope NarrowestScope { get; }

    /// <summary>
    /// The permission that may set the setting.
    /// </summary>
    public PermissionKey Permission { get; }

    /// <summary>How large a change to the setting is, which decides whether a reason is demanded to change it.</summary>
    public ConsequenceClass Consequence { get; }

    /// <summary>Which of the three pages of the settings surface the setting belongs on.</summary>
    public SettingTier Tier { get; }

    /// <summary>True if the setting only takes effect after the relevant process is restarted.</summary>
    public bool RestartRequired { get; }

    /// <summary>True when a person with no management permission may set this for themselves.</summary>
    public bool SelfServiceAtUserScope { get; }

    /// <summary>The stored form of the value a fresh database shows.</summary>
    public abstract SettingValue ShippedDefault { get; }

    /// <summary>The resource key of the setting's short label — <c>setting.{Id}.label</c>.</summary>
    public string LabelKey => "setting." + Id + ".label";

    /// <summary>The resource key of the setting's plain-language consequence line — <c>setting.{Id}.explanation</c>.</summary>
    public string ExplanationKey => "setting." + Id + ".explanation";

    /// <summary>
    /// The resource key of the concrete consequence sentence shown above a review — <c>setting.{Id}.consequence</c> — or null
    /// for a <see cref="ConsequenceClass.Routine"/> setting, which is changed without a sentence being demanded of anyone.
    /// </summary>
    public string? ConsequenceKey => Consequence is ConsequenceClass.Notable or ConsequenceClass.Irreversible
        ? "setting." + Id + ".consequence"
        : null;

    /// <summary>
    /// True when the setting may be stored at <paramref name="scope"/> at all. Asked on the write side only.
    /// </summary>
    public bool PermitsScope(SettingScope scope) => scope <= NarrowestScope;

    /// <summary>True when the setting is one the Coordinator decides for a shop (<see cref="SettingScope.Business"/> or <see cref="SettingScope.Branch"/>).</summary>
    public bool IsCoordinatorOwned => NarrowestScope <= SettingScope.Branch;

    /// <summary>True when <paramref name="value"/> is of the kind this setting accepts.</summary>
    public bool Accepts(SettingValue value) => value.Kind == Kind;

    /// <summary>
    /// True when <paramref name="value"/> passes the range or format check the setting declares, or when it declares none.
    /// Asked before the value is stored.
    /// </summary>
    public bool IsValid(SettingValue value) => validate is null || validate(value);

    /// <summary>
    /// Null means the setting declares no range or format check, so every value of the right kind
    /// passes.
    /// </summary>
    private readonly Func<SettingValue, bool>? validate;

    /// <summary>
    /// Private protected keeps subclasses inside this assembly, so every setting is built through
    /// the typed definition and its catalogue.
    /// </summary>
    private protected SettingDefinition(
        string id,
        SettingValueKind kind,
        SettingGroup group,
        SettingScope narrowestScope,
        PermissionKey permission,
        ConsequenceClass consequence,
        SettingTier tier,
        bool restartRequired,
        bool selfServiceAtUserScope,
        IReadOnlyList<string> options,
        Func<SettingValue, bool>? validate)
    {
        // The validator is kept as given; a null one is the declared "no check" case, not a
        // missing argument.
        this.validate = validate;
        Id = id;
        Kind = kind;
        Group = group;
        // The ladder is ordered widest first, so a larger scope value is narrower; PermitsScope
        // and IsCoordinatorOwned both rely on that order.
        NarrowestScope = narrowestScope;
        Permission = permission;
        Consequence = consequence;
        Tier = tier;
        RestartRequired = restartRequired;
        SelfServiceAtUserScope = selfServiceAtUserScope;
        // A choice setting is recognised only by a non-empty list, so an empty list here makes the
        // setting a free value.
        Options = options;
    }
}
