using FluentIcons.Common;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One labelled status element for the shell strip, every string resolved
/// through the catalogue rather than hard-coded, so it follows the active
/// language.
/// </summary>
/// <remarks>
/// <para>
/// The value is caller-resolved <b>text</b> rather than a render flag:
/// the shell composes readings that are already display strings.
/// </para>
/// <para>
/// When the value is absent the state word IS the element's whole
/// reading.
/// </para>
/// </remarks>
public sealed class StatusElementViewModel : LocalisedViewModel
{
    private readonly ILocaliser _localiser;
    private readonly ResourceKey _label;
    private readonly Action? _activate;

    private ResourceKey? _value;
    private string? _reading;

    /// <summary>
    /// The leading symbol, with a placeholder default so a caller that
    /// forgets one shows at review rather than shipping a blank.
    /// </summary>
    public Symbol Glyph { get; init; } = Symbol.ClothesHanger;

    /// <summary>
    /// Whether this element draws a word for its state. A caller that
    /// already speaks state another way sets this false rather than say
    /// it twice.
    /// </summary>
    public bool DrawsStateWord { get; init; } = true;

    /// <summary>
    /// Binds one element. Free text comes through
    /// <see cref="Update(StatusState, ResourceKey?, string?)"/>.
    /// </summary>
    public StatusElementViewModel(
        ILocaliser localiser,
        ResourceKey label,
        StatusState state,
        ResourceKey? value = default,
        Action? activate = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        _localiser = localiser;
        _label = label;
        _value = value;
        _activate = activate;
        State = state;

        // Placeholders satisfy the non-null properties until Resolve below fills them from the
        // catalogue.
        Label = string.Empty;
        StateLabel = string.Empty;
        Value = string.Empty;
        DetailAction = string.Empty;
        IsVisible = true;
        // Every string is resolved once here, so the first binding reads real text. Later changes
        // arrive through Update, which calls Refresh.
        Resolve();
    }

    /// <summary>The element's name.</summary>
    public string Label { get; private set; }

    /// <summary>The set state to redundantly encode — paired with tone and glyph.</summary>
    public StatusState State { get; private set; }

    /// <summary>The state's word, matching <see cref="State"/>.</summary>
    public string StateLabel { get; private set; }

    /// <summary>The element's current value: a caller word, or <see cref="StateLabel"/> when there is none.</summary>
    public string Value { get; private set; }

    /// <summary>
    /// Whether the value says something the state word does not; when
    /// they match, drawing both would paint the word twice.
    /// </summary>
    public bool HasDistinctState => !string.Equals(StateLabel, Value, StringComparison.Ordinal);

    /// <summary>Whether the element speaks a state word beside its value.</summary>
    public bool ShowsStateWord => DrawsStateWord && HasDistinctState;

    /// <summary>The label of the element's detail action.</summary>
    public string DetailAction { get; private set; }

    /// <summary>
    /// The element's reading as one sentence: Label, Value, then StateLabel when
    /// <see cref="HasDistinctState"/>.
    /// </summary>
    public string AccessibleReading => HasDistinctState
        ? string.Join(' ', Label, Value, StateLabel)
        : string.Join(' ', Label, Value);

    /// <summary>Whether the element shows inside its row.</summary>
    public bool IsVisible { get; private set; }

    /// <summary>Whether the element activates at all.</summary>
    public bool CanActivate => _activate is not null;

    /// <summary>Shows or hides the element in its row.</summary>
    public void SetVisible(bool visible)
    {
        // An unchanged value raises no notification.
        if (IsVisible == visible) return;
        IsVisible = visible;
        Notify(nameof(IsVisible));
    }

    /// <summary>Activates the element; a no-op when <see cref="CanActivate"/> is false.</summary>
    public void Activate() => _activate?.Invoke();

    /// <summary>Applies a fresh reading; labels re-resolve against the active language.</summary>
    public void Update(StatusState state, ResourceKey? value = default, string? reading = default)
    {
        // All three inputs are replaced together. Omitting value or reading clears the earlier one
        // rather than keeping it.
        State = state;
        _value = value;
        _reading = reading;
        Refresh();
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Label = _localiser.Text(_label);
        StateLabel = _localiser.Text(KeyFor(State));
        // Precedence runs caller text first, then the value key, then the state word. An empty
        // string counts as absent. With no text and no key, Value equals StateLabel, so
        // HasDistinctState is false and the word is drawn once.
        Value = string.IsNullOrEmpty(_reading)
            ? (_value is { } value ? _localiser.Text(value) : StateLabel)
            : _reading;
        DetailAction = _localiser.Text(StringKeys.StatusDetailOpen);
    }

    /// <summary>
    /// A value outside the four named states throws here, including one cast from an integer. A new
    /// StatusState member needs its own arm.
    /// </summary>
    private static ResourceKey KeyFor(StatusState state) => state switch
    {
        StatusState.Ok => StringKeys.StateOk,
        StatusState.Degraded => StringKeys.StateDegraded,
        StatusState.Failed => StringKeys.StateFailed,
        StatusState.Unknown => StringKeys.StateUnknown,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unhandled status state."),
    };
}
