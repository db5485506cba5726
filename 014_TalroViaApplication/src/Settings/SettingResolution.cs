namespace TalroVia.Application.Settings;

/// <summary>
/// A resolved value together with where it came from and which row (if any) supplied it.
/// </summary>
/// <param name="Value">The resolved value — always set, even on a pure fallback.</param>
/// <param name="Source">
/// Which scope supplied it, or <see cref="SettingSource.ShippedDefault"/> when no scope did.
/// This is the attribution Admin "effective value" display names.
/// </param>
/// <param name="ScopeUid">
/// The row identity a changed value attributes to — <c>Guid.Empty</c> on a pure fallback,
/// where there is no row to attribute to.
/// </param>
public readonly record struct EffectiveValue<T>(T Value, SettingSource Source, Guid ScopeUid)
{
    /// <summary>True when no row at any scope supplied this value.</summary>
    public bool IsShippedDefault => Source == SettingSource.ShippedDefault;
}

/// <summary>
/// A setting value as the store sees it: the raw, already-typed value for one
/// <c>(definition_id, scope, scope_uid)</c> row.
/// </summary>
/// <param name="DefinitionId">The <c>CFG-SET-###</c> a definition validated against.</param>
/// <param name="Scope">Which scope this row belongs to.</param>
/// <param name="ScopeUid">The row's scope UID.</param>
/// <param name="Value">The raw value — type-correct storage, not yet converted to the consumer's CLR type.</param>
public readonly record struct StoredSetting(
    string DefinitionId,
    SettingScope Scope,
    Guid ScopeUid,
    SettingValue Value);

/// <summary>
/// The pure, stateless resolution function — no I/O, no storage, no clock, no UI framework.
/// Given a definition, the current scope context and the set of stored values, it returns the
/// effective value together with its <see cref="SettingSource"/> attribution.
///
/// <para><b>Specificity runs User → Register → Branch → Business, with Business as the floor.</b>
/// A <c>User</c>-scoped record applies only when a user is selected — otherwise the resolver moves
/// up to <c>Register</c>, then <c>Branch</c>, then <c>Business</c>. When no scope supplies a value,
/// the definition's shipped default is the answer of last resort.</para>
///
/// <para>Each scope contributes its <i>own</i> row, keyed by its own UID — not the enclosing
/// scope's. A <c>(Register 10, Branch 7)</c> override of a <c>true</c> Business value beats the
/// Business value; a <c>(Register 20, Branch 7)</c> lookup against a store that has only
/// <c>(Register 10, Branch 7)</c> falls back to Branch, not Register 10.</para>
///
/// <para>A stored row whose value the definition does not accept (<see cref="SettingDefinition.Accepts"/>)
/// is ignored outright — resolution continues with the next, less specific scope as if that row
/// had never been saved.</para>
/// </summary>
public static class SettingResolution
{
    /// <summary>
    /// Highest to lowest — User is checked first and Business last. Used only to build the
    /// ordered candidate list.
    /// </summary>
    static readonly SettingScope[] MostSpecificFirst =
    {
        SettingScope.User,
        SettingScope.Register,
        SettingScope.Branch,
        SettingScope.Business,
    };

    /// <summary>
    /// Resolves <paramref name="definition"/> for <paramref name="context"/>.
    ///
    /// <para>A user is not considered selected unless <see cref="SettingScopeContext.UserUid"/>
    /// is set, so a <see cref="SettingScope.User"/>-scoped record is skipped in that case and
    /// resolution continues from Register — it never reads a user row belonging to a different
    /// or absent user.</para>
    /// </summary>
    /// <typeparam name="T">The consumer's CLR type; must match the definition's.</typeparam>
    /// <param name="definition">The definition being read.</param>
    /// <param name="context">
    /// The current scope identity. No GUID is ever invented here.
    /// </param>
    /// <param name="values">
    /// Stored values keyed by the three-part identity <c>(definition_id, scope, scope_uid)</c>.
    /// </param>
    public static EffectiveValue<T> Resolve<T>(
        SettingDefinition<T> definition,
        in SettingScopeContext context,
        IReadOnlyDictionary<SettingKey, SettingValue> values)
    {
        // These checks run before any lookup, so a null argument fails at once instead of partway
        // through the scope walk.
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(values);

        // Both overloads share this lookup, so they always pick the same winning row and report
        // the same source and UID.
        var stored = TryResolveStored(definition, in context, values);

        // Scope stays null only when every scope was skipped or held no acceptable row. The
        // fallback therefore carries Guid.Empty, since no row supplied the value and none can take
        // the attribution.
        if (stored.Scope is null)
            return new EffectiveValue<T>(definition.Default, SettingSource.ShippedDefault, Guid.Empty);

        // Read is only called on a value the definition has already accepted, so the conversion to
        // T sees only validated storage.
        return new EffectiveValue<T>(
            definition.Read(stored.Value),
            SourceOf(stored.Scope.Value),
            stored.ScopeUid);
    }

    /// <summary>
    /// Non-generic counterpart to <see cref="Resolve{T}"/> for callers that only hold the
    /// neutral <see cref="SettingDefinition"/> base — the store boundary keys everything by
    /// <c>definition_id</c> and never sees <c>T</c>.
    ///
    /// <para>Returns the raw <see cref="SettingValue"/> (or the definition's own shipped
    /// default, if nothing resolved), the <see cref="SettingSource"/> that
    /// supplied it, and the <c>scope_uid</c> of the winning row so a caller can echo an
    /// "effective" identity back. Resolution rules are identical to the generic overload.</para>
    /// </summary>
    public static (SettingValue Value, SettingSource Source, Guid ScopeUid) ResolveValue(
        SettingDefinition definition,
        in SettingScopeContext context,
        IReadOnlyDictionary<SettingKey, SettingValue> values)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(values);

        var stored = TryResolveStored(definition, in context, values);

        // Unlike the generic overload, this path returns the raw SettingValue without converting
        // it. The caller keeps the stored form.
        if (stored.Scope is null)
            return (definition.ShippedDefault, SettingSource.ShippedDefault, Guid.Empty);

        return (stored.Value, SourceOf(stored.Scope.Value), stored.ScopeUid);
    }

    /// <summary>
    /// Shared most-specific-first lookup used by both <see cref="Resolve{T}"/> and
    /// <see cref="ResolveValue"/>. Skips scopes the definition does not permit, scopes whose
    /// caller UID is not known (e.g. no user selected), rows that do not exist, and rows whose
    /// value the definition does not accept — matching the "continue up" rule above.
    /// </summary>
    static (SettingValue Value, SettingScope? Scope, Guid ScopeUid) TryResolveStored(
        SettingDefinition definition,
        in SettingScopeContext context,
        IReadOnlyDictionary<SettingKey, SettingValue> values)
    {
        // The array order is the whole precedence rule. Reordering it changes which scope wins,
        // for example putting Business ahead of User.
        foreach (var scope in MostSpecificFirst)
        {
            // A scope the definition does not permit is skipped even if a row is stored under it.
            // Such a row never reaches the lookup.
            if (!definition.PermitsScope(scope)) continue;

            var scopeUid = context.UidFor(scope);
            // A null UID means the context has no identity at this level, such as no user
            // selected. That scope is skipped without a lookup, so no key is ever built with an
            // invented or empty UID.
            if (scopeUid is not { } uid) continue;

            // Both conditions must pass. A row that exists but fails Accepts counts as missing,
            // and the loop goes on to the next less specific scope. It does not fall straight to
            // the shipped default.
            if (values.TryGetValue(new SettingKey(definition.Id, scope, uid), out var candidate)
                && definition.Accepts(candidate))
            {
                // The first hit wins and the loop stops here. A valid User row therefore hides any
                // Register, Branch or Business row, even when those hold different values.
                return (candidate, scope, uid);
            }
        }

        // The default SettingValue here is only a placeholder. Callers must check Scope for null
        // before using Value.
        return (default, null, Guid.Empty);
    }

    /// <summary>Maps a <see cref="SettingScope"/> back to the <see cref="SettingSource"/> it reports as.</summary>
    public static SettingSource SourceOf(SettingScope scope) => scope switch
    {
        SettingScope.Business => SettingSource.Business,
        SettingScope.Branch => SettingSource.Branch,
        SettingScope.Register => SettingSource.Register,
        SettingScope.User => SettingSource.User,
        // Exhaustively covered above; this guards against a future SettingScope addition that
        // is not also wired into resolution.
        _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "Not one of CFG-SET-005's four scopes."),
    };
}
