namespace TalroVia.Application.Settings;

/// <summary>
/// How configuring a business went, and — ONLY when it <see cref="BusinessConfigVerdict.Applied"/> — which
/// Setting row now holds it.
/// </summary>
/// <param name="Verdict">How configuring the business went.</param>
/// <param name="Uid">The stamped Setting — meaningful only when <paramref name="Verdict"/> is Applied.</param>
public readonly record struct BusinessConfigOutcome( BusinessConfigVerdict Verdict, Guid Uid);
