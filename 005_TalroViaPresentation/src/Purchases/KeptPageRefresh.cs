namespace TalroVia.Presentation.Purchases;

using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// One refresh rule for kept pages, plus the list replacements their refreshes use.
/// </summary>
public static class KeptPageRefresh
{
    /// <summary>
    /// Await the refresh and drop a failure quietly: the page reads its own state again on
    /// the next refresh. Cancellation is dropped too; an out-of-memory failure still surfaces.
    /// </summary>
    public static async Task RunAsync(Func<Task> refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        try
        {
            // Continuations resume on the captured context, so a refresh that touches page state
            // carries on where it started.
            await refresh().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation signals; the caller's next refresh supersedes this one.
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // Dropped quietly by design.
        }
    }

    /// <summary>
    /// Replace a batching collection's contents with one notification.
    /// </summary>
    public static void Replace<T>(BatchCollection<T> target, IReadOnlyList<T> next)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(next);
        target.ReplaceAll(next);
    }

    /// <summary>
    /// Reconcile a collection's rows with <paramref name="next"/>, reusing every position
    /// whose row is unchanged, replacing changed rows in place, trimming the surplus and
    /// appending the rest.
    /// </summary>
    public static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> next)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(next);
        // Positions up to the shorter length are compared pairwise; rows are matched by position,
        // not by identity, so an insert near the top rewrites every later row.
        var common = Math.Min(target.Count, next.Count);
        for (var index = 0; index < common; index++)
        {
            // An equal row keeps its place; a differing row takes the new value in that place.
            if (!EqualityComparer<T>.Default.Equals(target[index], next[index]))
                target[index] = next[index];
        }
        // Removing from the end keeps the remaining indices stable; for example 5 rows against 3
        // new ones drop indices 4 and then 3.
        while (target.Count > next.Count)
            target.RemoveAt(target.Count - 1);
        // Only runs when next is longer; for example 3 rows against 5 new ones append new rows 3
        // and 4.
        for (var index = common; index < next.Count; index++)
            target.Add(next[index]);
    }
}
