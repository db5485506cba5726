using TalroVia.Core.Editions;
using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Alle aantallen, plaatsen en restgevallen voor één afdrukrun, als rekenwerk.
/// Zowel het voorbeeld als het dialoogvenster lezen dit object: één rekenregel,
/// nooit gekopieerd. De regels staan in <see cref="Rows"/> genummerd, in volgorde.
/// </summary>
[EditionFeature(Feature.LabelsOnPaper)]
public sealed record LabelRunPlan(
    IReadOnlyList<LabelRunPlanRow> Rows,
    LabelRunRefusal? Refusal,
    LabelPageLayout? Layout,
    LabelRunPages Pages,
    IReadOnlyList<LabelPlainOption> PlainOptions,
    int DroppedByLimit,
    string PackCode)
{
    /// <summary>Aantal producten met ten minste één etiket.</summary>
    public int Products => Rows.Count(row => row.Copies > 0);

    /// <summary>Totaal aantal etiketten dat gedrukt moet worden.</summary>
    public int Labels => Rows.Sum(row => row.Copies);

    /// <summary>Etiketten die niet op het gezochte blad passen.</summary>
    public int HeldBackLabels => Rows.Where(row => !row.Fits).Sum(row => row.Copies);

    /// <summary>Producten waarvan etiketten niet passen.</summary>
    public int HeldBackProducts => Rows.Count(row => !row.Fits && row.Copies > 0);

    /// <summary>Etiketten die wél passen en dus op het blad gaan.</summary>
    public int PrintableLabels => Rows.Where(row => row.Fits).Sum(row => row.Copies);

    /// <summary>Etiketten die werkelijk in de run gaan: nul bij een weigering, anders
    /// de passende etiketten min wat de limiet laat vallen.</summary>
    public int LabelsInRun => Refusal is not null ? 0 : PrintableLabels - DroppedByLimit;

    /// <summary>Etiketten per blad bij deze lay-out.</summary>
    public int PerSheet => Layout?.PerSheet ?? 0;

    /// <summary>Startplaats op het blad, ál na correctie — dus niet gekapt. Dit getal
    /// verschijnt in de rekening; kapping hoort alleen bij waar het wordt afgedrukt.</summary>
    public int StartLabel => Layout?.StartLabel ?? 1;

    /// <summary>Overgeslagen plaatsen op het blad bij deze start.</summary>
    public int FreeFromStart => Layout?.FreeFromStart ?? 0;

    /// <summary>Volgende startplaats na dit blad, ongekapt en ál na correctie —
    /// het getal dat op het scherm staat.</summary>
    public int NextStartLabel => Pages.NextStartLabel;
}
