using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Composition;

/// <summary>
/// One switch's outcome: whether what was asked happened, and what was recorded about it.
/// </summary>
public sealed record DevSeedOutcome(DevSeedVerdict Verdict, string Detail);

/// <summary>
/// The developer seed switches, behind the development gate.
///
/// Each switch runs only when <c>TALROVIA_DEV_SEED=1</c> is set; left unset, every switch
/// asked for does nothing but report that it did nothing.
/// </summary>
public static class DevSeedSwitches
{
    /// <summary>The variable that enables the development seeds.</summary>
    public const string EnableVariable = "TALROVIA_DEV_SEED";

    /// <summary>Names the country the development mutation applies.</summary>
    public const string CountrySwitch = "--country";

    /// <summary>Names the business type the development mutation applies.</summary>
    public const string BusinessTypeSwitch = "--business-type";

    /// <summary>Seeds the sample catalogue.</summary>
    public const string SampleCatalogueSwitch = "--sample-catalogue";

    /// <summary>Publishes the earlier variant splits.</summary>
    public const string PublishEarlierVariantSplitsSwitch = "--publish-earlier-variant-splits";

    /// <summary>
    /// Applies every seed asked for, in a fixed order.
    ///
    /// Each is awaited before the next and each verdict is reported. A switch given no
    /// value is reported and skipped rather than guessed at.
    /// </summary>
    /// <remarks>
    /// The environment is read here, once. <paramref name="environment"/> replaces the
    /// process environment when given, so the gate can be exercised without touching the
    /// machine's real environment.
    /// </remarks>
    public static async Task<IReadOnlyList<DevSeedOutcome>> ApplyAsync(
        ApplicationHost host,
        string[] args,
        ILog log,
        Func<string, string?>? environment = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(log);

        var outcomes = new List<DevSeedOutcome>();
        // With none of the four switches present the environment is never read and nothing is
        // reported.
        if (args is null || (!Has(args, CountrySwitch)
                             && !Has(args, BusinessTypeSwitch)
                             && !Has(args, SampleCatalogueSwitch)
                             && !Has(args, PublishEarlierVariantSplitsSwitch)))
        {
            return outcomes;
        }

        // The injected reader replaces the whole environment lookup, including the gate variable.
        var read = environment ?? Environment.GetEnvironmentVariable;
        // Only the exact text "1" arms the seeds; "true", "yes" or " 1" leave them disabled.
        var armed = string.Equals(read(EnableVariable), "1", StringComparison.Ordinal);

        (string Name,
            Func<string, CancellationToken, Task<DevSeedOutcome>> Run)[] offers =
        [
            (CountrySwitch, host.ApplyDevCountryAsync),
            (BusinessTypeSwitch, host.ApplyDevBusinessTypeAsync),
            (SampleCatalogueSwitch, host.SeedDevSampleCatalogueAsync),
            (PublishEarlierVariantSplitsSwitch, host.PublishDevEarlierVariantSplitsAsync),
        ];

        // Runs in the array's order, not the command line's, so the country always comes before
        // the business type and the catalogue.
        foreach (var (name, run) in offers)
        {
            if (!Has(args, name))
            {
                continue;
            }

            DevSeedOutcome outcome = !armed
                ? new DevSeedOutcome(DevSeedVerdict.Disabled,
                    FormattableString.Invariant($"{name} was ignored because {EnableVariable}=1 is not set."))
                : ValueOf(args, name) is { Length: > 0 } value
                    ? await RunAsync(run, value).ConfigureAwait(false)
                    : new DevSeedOutcome(DevSeedVerdict.MissingValue,
                        FormattableString.Invariant($"{name} needs a value after it."));

            Report(log, name, outcome);
            outcomes.Add(outcome);
        }

        return outcomes;
    }

    /// <summary>
    /// Runs one seed on the thread pool, and turns a failure into a failed outcome.
    /// </summary>
    private static async Task<DevSeedOutcome> RunAsync(
        Func<string, CancellationToken, Task<DevSeedOutcome>> run, string value)
    {
        try
        {
            // Seeds get no cancellation token, so once started each runs to completion or failure.
            return await Task.Run(() => run(value, CancellationToken.None))
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            return new DevSeedOutcome(
                DevSeedVerdict.Failed,
                FormattableString.Invariant($"{exception.GetType().Name}: {exception.Message}"));
        }
    }

    private static bool Has(string[] args, string name) =>
        Array.Exists(args, argument => string.Equals(argument, name, StringComparison.Ordinal));

    private static string? ValueOf(string[] args, string name)
    {
        var index = Array.FindIndex(args, argument => string.Equals(argument, name, StringComparison.Ordinal));
        // Only the first occurrence counts; a switch given as the last argument has no value.
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>
    /// Recorded through <see cref="ILog"/> and to standard error.
    /// </summary>
    private static void Report(ILog log, string name, DevSeedOutcome outcome)
    {
        // Disabled and missing-value are warnings; every other verdict, success included, is
        // logged at error level.
        var level = outcome.Verdict is DevSeedVerdict.MissingValue or DevSeedVerdict.Disabled
            ? LogLevel.Warning
            : LogLevel.Error;
        log.Write(level, "dev.seed", "switch", LogField.Text("switch", name),
            LogField.Text("verdict", outcome.Verdict.ToString()), LogField.Text("detail", outcome.Detail));

        try
        {
            Console.Error.WriteLine(FormattableString.Invariant(
                $"[dev-seed] {name}: {outcome.Verdict} - {outcome.Detail}"));
        }
        catch (IOException)
        {
            // The record above already exists.
        }
        catch (ObjectDisposedException)
        {
            // The same, for a standard error stream that was already torn down.
        }
    }
}
