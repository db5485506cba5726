namespace TalroVia.Domain.Catalog;

/// <summary>
/// One segment of a Code 128 symbol body: a maximal run that is encoded as a single unit.
/// </summary>
/// <param name="SetC">
/// <see langword="true"/> when the run is encoded in Code Set C as numeric pairs; otherwise the run
/// is encoded in Code Set B.
/// </param>
/// <param name="Text">The run's characters, exactly as they appear in the body.</param>
public readonly record struct Code128Run(bool SetC, string Text);
