using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Settings;

/// <summary>
/// One value of a vocabulary, with the label code it is seeded with.
/// </summary>
public readonly record struct ValueSeed(string Name, string Code, string LabelCode = "")
{
    /// <summary>The label code this value is seeded with - one suggested from the code when none is given.</summary>
    public string SeededLabelCode => LabelCode.Length > 0 ? LabelCode : ValueLabelCode.SuggestFrom(Code);
}

/// <summary>
/// A vocabulary one business type brings with it.
/// </summary>
public readonly record struct VocabularySeed(
    string Name,
    string Code,
    IReadOnlyList<ValueSeed>? Values = null);

/// <summary>What applying one vocabulary did.</summary>
/// <param name="Seeded">The codes that were absent and have now been added - empty on a no-op.</param>
/// <param name="AlreadyPresent">The codes that were registered already and were left as found.</param>
/// <param name="Permitted">False when the actor may not write and nothing was seeded.</param>
/// <param name="ValuesSeeded">How many of this vocabulary's values were added.</param>
public readonly record struct VocabularyOutcome(
    IReadOnlyList<string> Seeded,
    IReadOnlyList<string> AlreadyPresent,
    bool Permitted,
    int ValuesSeeded = 0)
{
    /// <summary>A no-op: nothing seeded, nothing found present.</summary>
    public static VocabularyOutcome Nothing { get; } = new(
        Array.Empty<string>(), Array.Empty<string>(), Permitted: true);
}

/// <summary>
/// A vocabulary seeder that seeds nothing.
/// </summary>
public sealed class NoBusinessTypeVocabulary : IBusinessTypeVocabulary
{
    /// <summary>The shared instance.</summary>
    public static NoBusinessTypeVocabulary Instance { get; } = new();

    /// <inheritdoc />
    public Task<VocabularyOutcome> ApplyAsync(
        UserActor actor,
        BusinessType type,
        CancellationToken cancellationToken = default)
    {
        // The actor is checked even though nothing is written, so a null actor fails the same way
        // here as in a seeder that writes.
        ArgumentNullException.ThrowIfNull(actor);

        // The shared no-op outcome reports Permitted as true, so callers never read this seeder as
        // a refusal.
        return Task.FromResult(VocabularyOutcome.Nothing);
    }
}
