using System;

namespace TalroVia.Application.Updates;

/// <summary>
/// The result of a quiet, automatic check. The host re-asks after <see cref="RecheckIn"/>.
/// </summary>
public readonly record struct AutomaticCheckResult(AutomaticCheckOutcome Outcome, TimeSpan RecheckIn);

/// <summary>
/// What a confirmed install did. <see cref="DidNotStart"/> carries why the install could not
/// start; null when the install went ahead.
/// </summary>
public readonly record struct UpdateInstallResult(
    UpdateInstallVerdict Verdict,
    UpdateDidNotStart DidNotStart = null);
