using System;
using System.Collections.Generic;
using System.Threading;
using TalroVia.Core.Auditing;

namespace TalroVia.Composition;


/// <summary>An <see cref="IAuditAlertSink"/> that keeps the most recent alerts in a bounded window and counts every one raised.</summary>
public sealed class LaunchAlertSink : IAuditAlertSink
{
    /// <summary>Capacity of the bounded window <see cref="Retained"/> keeps.</summary>
    /// <remarks>
    /// Bounded rather than unbounded because nothing the operator did caused these: an audit store failing repeatedly on a
    /// wedged disc would otherwise grow without limit for the life of the process. <see cref="Count"/> still reads the true
    /// total, so the window can be capped without the count ever under-reporting.
    /// </remarks>
    public const int Capacity = 256;

    private readonly Queue<RaisedAlert> raised = new Queue<RaisedAlert>(Capacity);
    private readonly Lock gate = new Lock();
    private long total;

    /// <summary>How many alerts have ever been raised, not merely how many are still retained - the "did anything go wrong" answer.</summary>
    public long Count
    {
        get
        {
            using (this.gate.EnterScope())
            {
                return this.total;
            }
        }
    }

    /// <inheritdoc/>
    public void Raise(AuditWriteFailure failure, bool persisted)
    {
        ArgumentNullException.ThrowIfNull(failure);

        using (this.gate.EnterScope())
        {
            // The total is raised even when the window drops an entry, so Count goes on past
            // Capacity.
            this.total++;
            // When the window is full the oldest alert is removed first, keeping at most Capacity
            // entries. The 257th alert pushes out the first one.
            if (this.raised.Count == Capacity)
            {
                this.raised.Dequeue();
            }

            this.raised.Enqueue(new RaisedAlert(failure, persisted));
        }
    }

    /// <summary>Every alert still retained, oldest first, as one immutable snapshot.</summary>
    public IReadOnlyList<RaisedAlert> Retained()
    {
        using (this.gate.EnterScope())
        {
            // The copy is taken under the lock, so readers never see the queue in the middle of a
            // change.
            return [.. this.raised];
        }
    }
}

/// <summary>One alert exactly as it was raised - what happened, and whether the audit chain still holds it.</summary>
/// <param name="Persisted">False means the audit store itself failed.</param>
public sealed record RaisedAlert(AuditWriteFailure Failure, bool Persisted);
