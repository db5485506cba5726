using TalroVia.Application.Security;

namespace TalroVia.Application.Settings;

/// <summary>
/// What applying a business type's preset did: the settings it wrote, the ones it left alone, and
/// why it stopped, if it stopped early.
/// </summary>
/// <param name="Written">How many identifiers are in <see cref="WrittenIds"/>.</param>
/// <param name="LeftAlone">How many identifiers are in <see cref="LeftAloneIds"/>.</param>
/// <param name="WrittenIds">The settings this apply wrote or removed.</param>
/// <param name="LeftAloneIds">The settings this apply did not change.</param>
/// <param name="Refusal">
/// Set when a permitted write came back with a verdict other than applied or no change.
/// </param>
/// <param name="Permitted">
/// False when the administration did not execute a write for this actor.
/// </param>
public readonly record struct PresetOutcome(
    int Written,
    int LeftAlone,
    IReadOnlyList<string> WrittenIds,
    IReadOnlyList<string> LeftAloneIds,
    SettingChangeVerdict? Refusal,
    bool Permitted)
{
    /// <summary>
    /// True when nothing was refused and every write was permitted.
    /// </summary>
    public bool Complete => Refusal is null && Permitted;

    /// <summary>
    /// An outcome with nothing written and nothing refused, which counts as Complete.
    /// </summary>
    public static PresetOutcome Nothing { get; } = new(0, 0, [], [], null, true);
}

/// <summary>
/// Writes a business type's preset at business scope through the settings administration, leaving
/// alone any value the shopkeeper chose themselves.
/// </summary>
public sealed class BusinessTypePresetApplier
{
    private readonly SettingsService settings;
    private readonly SettingsAdministration administration;
    /// <summary>
    /// Used only to read the values in force. Writes go to business scope with an empty scope id.
    /// </summary>
    private readonly Guid branchUid;

    public BusinessTypePresetApplier(
        SettingsService settings,
        SettingsAdministration administration,
        Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        this.settings = settings;
        this.administration = administration;
        this.branchUid = branchUid;
    }

    /// <summary>
    /// <b>Fresh onboarding is a switch from nothing</b>, so this overload reads as the other one with
    /// an empty origin rather than as a second policy.
    /// </summary>
    public Task<PresetOutcome> ApplyAsync(
        UserActor actor,
        BusinessType type,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(actor, BusinessType.Unspecified, type, cancellationToken);

    /// <summary>
    /// Writes the target type's preset and removes the leaving type's values that nobody has
    /// changed. Each call reads everything first, then writes in order and stops at the first write
    /// that is not applied.
    /// </summary>
    public async Task<PresetOutcome> ApplyAsync(
        UserActor actor,
        BusinessType from,
        BusinessType to,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A target with no preset returns at once, so the leaving type's values stay as they are.
        IReadOnlyList<PresetSetting> desired = BusinessTypePreset.For(to);
        if (desired.Count == 0)
        {
            return PresetOutcome.Nothing;
        }

        IReadOnlyList<PresetSetting> leaving = BusinessTypePreset.For(from);
        // Maps the setting id to the value the leaving type's preset wrote. This is what tells an
        // untouched business value apart from one the shopkeeper chose.
        Dictionary<string, SettingValue> previous = leaving.ToDictionary(each => each.Definition.Id, each => each.Value, StringComparer.Ordinal);

        var written = new List<string>(desired.Count + leaving.Count);
        var kept = new List<string>(desired.Count + leaving.Count);
        // Every value is read before any write is made.
        SettingScopeContext scope = new(branchUid, null, null);
        // A null value in this list means the business-scope value is removed rather than set.
        List<(SettingDefinition Setting, SettingValue? Value)> wanted = new(desired.Count + leaving.Count);

        foreach (PresetSetting entry in desired)
        {
            (SettingValue inForce, SettingSource source, _) = settings.EffectiveValue(entry.Definition, scope);
            if (ShouldWrite(entry, inForce, source, previous))
            {
                wanted.Add((entry.Definition, entry.Value));
            }
            else
            {
                kept.Add(entry.Definition.Id);
            }
        }

        // Switching away from a type removes a setting that type set and nobody has changed since;
        // any other value that is not the shipped default is left alone.
        foreach (PresetSetting orphan in leaving)
        {
            // A setting both types preset was already decided by the loop above.
            if (desired.Any(each => each.Definition.Id == orphan.Definition.Id))
            {
                continue;
            }

            (SettingValue inForce, SettingSource source, _) = settings.EffectiveValue(orphan.Definition, scope);
            // Removed only when the business value still equals exactly what the leaving type set.
            if (source == SettingSource.Business && inForce == orphan.Value)
            {
                wanted.Add((orphan.Definition, null));
            }
            else if (source != SettingSource.ShippedDefault)
            {
                kept.Add(orphan.Definition.Id);
            }
        }

        // Writes go one at a time. Writes made before an early return are not undone, and the
        // outcome lists them as written.
        foreach ((SettingDefinition definition, SettingValue? value) in wanted)
        {
            GuardedOutcome<SettingChangeOutcome> outcome = await administration.ChangeAsync(
                actor,
                new SettingChange(definition.Id, SettingScope.Business, Guid.Empty, value, true),
                cancellationToken).ConfigureAwait(false);

            // The administration did not execute the write for this actor. Refusal stays null and
            // Permitted is false.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                return new PresetOutcome(written.Count, kept.Count, written, kept, null, false);
            }

            // The store already held this value, so it counts as kept rather than written.
            if (outcome.Result.Verdict == SettingChangeVerdict.NoChange)
            {
                kept.Add(definition.Id);
                continue;
            }

            // Any other verdict stops the run and is reported as the refusal.
            if (outcome.Result.Verdict != SettingChangeVerdict.Applied)
            {
                return new PresetOutcome(written.Count, kept.Count, written, kept, outcome.Result.Verdict, true);
            }

            written.Add(definition.Id);
        }

        return new PresetOutcome(written.Count, kept.Count, written, kept, null, true);
    }

    /// <remarks>
    /// A shipped default is always replaced; a business-scope value is replaced only when it is still
    /// what the previous type's preset set; anything else is left alone.
    /// </remarks>
    private static bool ShouldWrite(PresetSetting wanted, SettingValue inForce, SettingSource source, Dictionary<string, SettingValue> previous)
    {
        // A shipped default is always replaced by the preset.
        if (source == SettingSource.ShippedDefault)
        {
            return true;
        }

        // A value from any source other than business scope is never overwritten.
        if (source != SettingSource.Business)
        {
            return false;
        }

        // Consider a switch from Kiryana to Supermarket. If the business-scope return window is
        // still 7, the Kiryana value, it is overwritten with 14. If the shopkeeper set it to 10,
        // it is kept. A business value the leaving type never set is also kept.
        return previous.TryGetValue(wanted.Definition.Id, out SettingValue old) && old == inForce;
    }
}
