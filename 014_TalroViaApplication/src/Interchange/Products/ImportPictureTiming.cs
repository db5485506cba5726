using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>One file that might be imported, as the directories are walked for the estimate.</summary>
/// <param name="FullPath">The file, as named on disk.</param>
/// <param name="Length">The size in bytes, read while listing and never reread.</param>
[EditionFeature(Feature.Products)]
public readonly record struct ImportPictureFile(string FullPath, long Length);

/// <summary>One timed reduction: how big the input was and how long reducing it took.</summary>
/// <param name="Bytes">The input's size.</param>
/// <param name="Elapsed">How long reading and reducing the file took.</param>
[EditionFeature(Feature.Products)]
public readonly record struct PictureTimeSample(long Bytes, TimeSpan Elapsed);

/// <summary>Turning timed samples into the time the import will take.</summary>
/// <remarks>
/// The reading and the reducing are handed to it as delegates, and the clock is injected, so this type
/// can be driven without a real file system or encoder.
/// </remarks>
[EditionFeature(Feature.Products)]
public sealed class ImportPictureTimer
{
    private readonly Func<string, byte[]> read;
    private readonly Func<byte[], bool> reduce;
    private readonly int logicalProcessors;
    private readonly Func<TimeSpan> clock;

    /// <summary>Builds a timer around the three things it does to a single picture.</summary>
    /// <param name="read">Reads a file, or returns null when it will not.</param>
    /// <param name="reduce">Reduces what was read, and returns whether a picture came out.</param>
    /// <param name="logicalProcessors">The processors the import will be run on; at least one is assumed.</param>
    /// <param name="clock">
    /// The instant, as a span from any fixed point. A <see cref="System.Diagnostics.Stopwatch"/> puts
    /// it here; a test can hand it one of its own, so that the budget it imposes is exactly crossable.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="read"/>, <paramref name="reduce"/> or <paramref name="clock"/> is null.</exception>
    public ImportPictureTimer(Func<string, byte[]> read, Func<byte[], bool> reduce, int logicalProcessors, Func<TimeSpan> clock)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(reduce);
        ArgumentNullException.ThrowIfNull(clock);

        this.read = read;
        this.reduce = reduce;
        // A processor count of zero or less is treated as one.
        this.logicalProcessors = Math.Max(1, logicalProcessors);
        this.clock = clock;
    }

    /// <summary>How long the import will take, from what it timed under its time budget.</summary>
    /// <param name="files">The whole set, with sizes.</param>
    /// <param name="cancellationToken">Stops the timing between files.</param>
    /// <returns>
    /// The estimate, or null when there are no files or too few of them were timed. A file too large
    /// to sample is left out of the sample but kept in the estimate.
    /// </returns>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
    public TimeSpan? Estimate(IReadOnlyList<ImportPictureFile> files, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 0)
        {
            return null;
        }
        var timeable = new List<ImportPictureFile>();
        // Files larger than the limit are left out of the sampling only. Every file is still
        // charged in the estimate, at the fitted line's value for its size.
        timeable.AddRange(files.Where(file => file.Length <= ImportPictureTiming.LargestSampledFileBytes));
        var samples = Time(ImportPictureTiming.PickSample(timeable), cancellationToken);
        var lengths = files.Select(file => file.Length);
        return ImportPictureTiming.Estimate(
            samples,
            lengths,
            ImportPictureTiming.WorkersFor(logicalProcessors));
    }

    /// <summary>Times the chosen files one at a time, in the order they give, until the budget is spent.</summary>
    /// <remarks>
    /// The clock is checked before a file is begun, and a file already begun always finishes, so the
    /// worst case is the budget plus one file. A file that cannot be read or whose bytes do not reduce
    /// contributes no sample.
    /// </remarks>
    private List<PictureTimeSample> Time(IReadOnlyList<ImportPictureFile> chosen, CancellationToken cancellationToken)
    {
        var samples = new List<PictureTimeSample>(chosen.Count);
        var started = clock();
        foreach (var file in chosen)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The elapsed time is checked before a file begins, and a file already started is
            // never stopped. A slow file can therefore push the total past the budget by one
            // file's time.
            if (clock() - started >= ImportPictureTiming.SamplingBudget)
            {
                break;
            }
            // Reading and reducing are timed together, so the sample covers both costs that the
            // import will pay.
            var before = clock();
            var bytes = read(file.FullPath);
            // A file that cannot be read or that gives no picture adds no sample, so fewer than
            // the chosen number may come back.
            if (bytes is not null && reduce(bytes))
            {
                samples.Add(new PictureTimeSample(file.Length, clock() - before));
            }
        }
        return samples;
    }
}

/// <summary>The arithmetic of the import's time estimate.</summary>
/// <remarks>
/// Separate from the reading so that the same numbers always give the same time and the fit can be
/// tested without a sample directory.
/// </remarks>
[EditionFeature(Feature.Products)]
public static class ImportPictureTiming
{
    /// <summary>How long the estimate may spend reading and reducing before it keeps what it has.</summary>
    public static readonly TimeSpan SamplingBudget = TimeSpan.FromSeconds(3);

    /// <summary>How many files a sample draws from the whole set.</summary>
    public const int MaximumSamples = 6;

    /// <summary>The fewest samples from which a file's share is estimated.</summary>
    public const int MinimumSamples = 2;

    /// <summary>
    /// The largest picture whose reduction contributes a sample, in bytes.
    /// </summary>
    /// <remarks>
    /// This only bounds the sample: a larger file is left out of the timing and still counted in the
    /// estimate.
    /// </remarks>
    public const long LargestSampledFileBytes = 12 * 1024 * 1024;

    /// <summary>The pictures written in one batch, for the write allowance.</summary>
    public const int BatchSize = 50;

    /// <summary>Roughly how long a batch takes to write, beside all that reading it and reducing it.</summary>
    public static readonly TimeSpan WriteAllowancePerBatch = TimeSpan.FromMilliseconds(30);

    /// <summary>How many workers import at once: half the processors above four, and at most four.</summary>
    public static int WorkersFor(int logicalProcessors)
        => logicalProcessors > 4 ? Math.Min(4, logicalProcessors / 2) : 1;

    /// <summary>Picks files spread evenly over the set, de-duplicated by path and ordered by size.</summary>
    /// <remarks>
    /// When there are more files than <paramref name="maximum"/>, the smallest and the largest are always
    /// among those chosen; a single pick takes the middle file.
    /// </remarks>
    public static IReadOnlyList<ImportPictureFile> PickSample(IReadOnlyList<ImportPictureFile> files, int maximum = MaximumSamples)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Duplicates are removed by path with the case ignored, so the same file listed twice is
        // timed only once. The sort by size is what places the smallest first and the largest
        // last.
        var distinct = files
            .DistinctBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
            .OrderBy(file => file.Length)
            .ToList();
        if (maximum <= 0 || distinct.Count == 0)
        {
            return [];
        }
        if (distinct.Count <= maximum)
        {
            return distinct;
        }
        if (maximum == 1)
        {
            // A single pick takes the middle file of the size-sorted list, which avoids ending up
            // with only the smallest one.
            return [distinct[distinct.Count / 2]];
        }
        var chosen = new List<ImportPictureFile>(maximum);
        for (var index = 0; index < maximum; index++)
        {
            // The picks are spread evenly from index 0 to the last index. For example, 11 files
            // with a maximum of 6 pick indices 0, 2, 4, 6, 8 and 10. The long cast keeps index *
            // (Count - 1) from overflowing.
            chosen.Add(distinct[(int)((long)index * (distinct.Count - 1) / (maximum - 1))]);
        }
        return chosen;
    }

    /// <summary>
    /// The time the import is estimated to take, from a best-fitting line through the samples.
    /// </summary>
    /// <remarks>
    /// A least-squares line of seconds over bytes is fitted through the samples, with its slope never
    /// below zero. Each file is charged the line's value at its size, but never less than the quickest
    /// sample; a write allowance is added for every batch, and the total is shared among the workers.
    /// The result is null when there are fewer than <see cref="MinimumSamples"/> samples or no files.
    /// </remarks>
    public static TimeSpan? Estimate(
        IReadOnlyList<PictureTimeSample> samples,
        IEnumerable<long> lengths,
        int workers)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(lengths);
        if (samples.Count < MinimumSamples)
        {
            return null;
        }
        // Decimal keeps the squared byte deviations exact. Twelve-megabyte samples squared would
        // lose precision as double, and they come close to the limit of long.
        var meanBytes = samples.Average(sample => (decimal)sample.Bytes);
        var meanSeconds = samples.Average(sample => Seconds(sample.Elapsed));
        var spread = samples.Sum(sample =>
            (sample.Bytes - meanBytes) * (sample.Bytes - meanBytes));
        var slope = 0m;
        // When every sample has the same size the spread is zero and the slope stays zero. Each
        // file is then charged the mean sample time.
        if (spread > 0)
        {
            slope = samples.Sum(sample =>
                (sample.Bytes - meanBytes) * (Seconds(sample.Elapsed) - meanSeconds)) / spread;
        }
        // A negative slope, where bigger files timed faster, is flattened to zero, so the charge
        // for a file never falls as its size grows.
        if (slope < 0)
        {
            slope = 0;
        }
        var intercept = meanSeconds - slope * meanBytes;
        // Each file is charged at least the smallest elapsed time among the samples. For example,
        // samples of 0.2 s and 0.5 s set this floor at 0.2 s, so a file whose size puts the line
        // below 0.2 s is still charged 0.2 s.
        var longest = samples.Min(sample => Seconds(sample.Elapsed));
        decimal total = 0;
        var fileCount = 0L;
        foreach (var length in lengths)
        {
            // The intercept can be negative when small files were slower than the line predicts,
            // so the floor keeps any file's charge from dropping below zero or under the quickest
            // sample.
            total += Math.Max(longest, intercept + slope * length);
            fileCount++;
        }
        if (fileCount == 0)
        {
            return null;
        }
        // This rounds up, so 120 files make 3 batches and cost 90 ms of write allowance.
        var batchCount = (fileCount + ImportPictureTiming.BatchSize - 1) / ImportPictureTiming.BatchSize;
        total += batchCount * Seconds(WriteAllowancePerBatch);
        // The summed seconds are divided evenly among the workers. For example, 40 s over 4
        // workers gives 10 s. A worker count of zero or less counts as one.
        return TimeSpan.FromTicks((long)(total / Math.Max(1, workers) * TimeSpan.TicksPerSecond));
    }

    private static decimal Seconds(TimeSpan time) => (decimal)time.Ticks / TimeSpan.TicksPerSecond;
}
