using System;
using System.Collections.Generic;

namespace TalroVia.Application.Sync;

/// <summary>
/// A table this product replicates, and the rules under which it does.
/// </summary>
public sealed class ReplicationEntry
{
    /// <summary>
    /// The constructor is internal, so entries can only be created inside this assembly.
    /// </summary>
    internal ReplicationEntry(
        string table,
        ReplicationClass replicationClass,
        TravelDirection travel,
        string trigger,
        string signedDelta,
        SharedEntityKind? sharedKind,
        string claim,
        IReadOnlyList<string> keyColumns,
        string remark)
    {
        // Table and remark must be non-blank, and a blank value throws. Trigger, delta column,
        // shared kind and claim are stored without any check.
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(remark);
        // keyColumns must not be null. An empty list is allowed and means the primary key is the
        // identity.
        ArgumentNullException.ThrowIfNull(keyColumns);

        Table = table;
        Class = replicationClass;
        Travel = travel;
        ImmutabilityTrigger = trigger;
        SignedDeltaColumn = signedDelta;
        SharedKind = sharedKind;
        ClaimEvidence = claim;
        // The list is stored exactly as passed, with no copy taken here.
        KeyColumns = keyColumns;
        Remark = remark;
    }

    /// <summary>The replicated table's name.</summary>
    public string Table { get; }

    /// <summary>Which general rule carries it.</summary>
    public ReplicationClass Class { get; }

    /// <summary>Which direction its facts travel.</summary>
    public TravelDirection Travel { get; }

    /// <summary>
    /// The trigger whose presence under this name attests the class's immutability
    /// premise, or <c>null</c> where there is none.
    /// </summary>
    public string? ImmutabilityTrigger { get; }

    /// <summary>The column carrying the signed, compensating delta, where there is one.</summary>
    public string? SignedDeltaColumn { get; }

    /// <summary>
    /// The shared-entity kind the transport's kind byte carries for this table, where one
    /// exists.
    /// </summary>
    public SharedEntityKind? SharedKind { get; }

    /// <summary>
    /// What about the schema has been witnessed, or the reason for the delegation.
    /// </summary>
    public string ClaimEvidence { get; }

    /// <summary>
    /// The columns that name a <b>document</b>, where the row's key is not the identity.
    /// Empty where the primary key is the identity.
    /// </summary>
    public IReadOnlyList<string> KeyColumns { get; }

    /// <summary>The rule itself, and why it is that rule.</summary>
    public string Remark { get; }

    /// <inheritdoc/>
    public override string ToString() => $"{Table} [{Class}]";
}
