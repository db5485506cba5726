using System;
using System.Collections.Generic;
using System.Globalization;
using TalroVia.Application.Network;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The sentence the trip gate shows for the coordinator's standing. It is a
/// screen-room function on purpose because it formats a date: the room may run; the Application
/// service that produced the standing may not.
/// </summary>
public static class CoordinatorSentence
{
    /// <summary>
    /// Picks one of four outcomes: empty, not established, never reached, or changed on a date. A
    /// null standing or localiser throws ArgumentNullException.
    /// </summary>
    public static string For(CoordinatorStanding standing, ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(standing);
        ArgumentNullException.ThrowIfNull(localiser);

        if (standing.ThisTerminalOriginates)
        {
            // The gate shown was hand-approved, so there is nothing to say from
            // here — the coordinating computer tells a different story.
            return string.Empty;
        }

        // This check must come before the name and date checks, because an unknown coordinator has
        // neither to show.
        if (!standing.CoordinatorKnown)
        {
            return localiser.Text(CoordinatorStringKeys.NotEstablished);
        }

        // A blank or whitespace-only name falls back to the unnamed-machine text, so the sentence
        // always names something.
        var machine = string.IsNullOrWhiteSpace(standing.CoordinatorName)
            ? localiser.Text(CoordinatorStringKeys.UnnamedMachine)
            : standing.CoordinatorName!;

        // With no last-seen time there is no date to format, so the never-reached text is used.
        if (standing.CoordinatorLastSeenUtc is not { } lastSeen)
        {
            return localiser.Text(CoordinatorStringKeys.NeverReached, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["machine"] = machine,
            });
        }

        // The placeholder keys "machine" and "when" must match the tokens in the locale text,
        // since the dictionary compares keys ordinally.
        return localiser.Text(CoordinatorStringKeys.ChangedOn, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["machine"] = machine,
            ["when"] = Rendered(lastSeen),
        });
    }

    // Local time, in the current culture's short date and time.
    private static string Rendered(long epochMicroseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(epochMicroseconds / 1000).LocalDateTime
            .ToString("g", CultureInfo.CurrentCulture);
}

/// <summary>
/// Keys for the sentences that CoordinatorSentence.For chooses between.
/// </summary>
public static class CoordinatorStringKeys
{
    public static readonly ResourceKey ChangedOn = ResourceKey.For("coordinator.changed-on");
    public static readonly ResourceKey NeverReached = ResourceKey.For("coordinator.never-reached");
    public static readonly ResourceKey NotEstablished = ResourceKey.For("coordinator.not-established");
    public static readonly ResourceKey UnnamedMachine = ResourceKey.For("coordinator.unnamed-machine");
}
