namespace TalroVia.Persistence.Engine;

// The notification the two connection surfaces make when a datastore operation starts on the UI thread, with the
// kinds named once.
internal static class DatastoreThreadObservation
{
    internal const string SubmitKind = "submit";

    internal const string ReadKind = "read";

    internal static void Observe(IDatastoreThreadObserver? observer, string kind)
    {
        // IsUiThread is asked only when an observer is set; with none, observation costs nothing.
        if (observer is not null && observer.IsUiThread())
        {
            observer.OnUiThreadAccess(kind);
        }
    }
}
