namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the time-of-day picker reads from the translation channel.
/// </summary>
/// <remarks>
/// Every word on the face and every word a screen reader says is one of these,
/// so the face and the announcement agree.
/// </remarks>
public static class TimePickerStringKeys
{
    /// <summary>The name a screen reader gives the control as a whole.</summary>
    public static readonly ResourceKey Name = ResourceKey.For("time-picker.name");

    /// <summary>The name the hour pad is announced under.</summary>
    public static readonly ResourceKey Hour = ResourceKey.For("time-picker.hour");

    /// <summary>The name the minute pad is announced under.</summary>
    public static readonly ResourceKey Minute = ResourceKey.For("time-picker.minute");

    /// <summary>Morning, on the buttons and for the spoken period.</summary>
    public static readonly ResourceKey Am = ResourceKey.For("time-picker.am");

    /// <summary>Afternoon, on the buttons and for the spoken period.</summary>
    public static readonly ResourceKey Pm = ResourceKey.For("time-picker.pm");

    /// <summary>The control that takes the machine's clock now, to the minute.</summary>
    public static readonly ResourceKey Now = ResourceKey.For("time-picker.now");

    /// <summary>The control that takes the formed time.</summary>
    public static readonly ResourceKey Done = ResourceKey.For("time-picker.done");

    /// <summary>
    /// A number followed by the name of what it counts - "14 hour", "45 minute"
    /// - so that neither is read as a bare figure.
    /// </summary>
    public static readonly ResourceKey HourName = ResourceKey.For("time-picker.hour-name");
    /// <summary>
    /// This is the minute counterpart of HourName and takes its number in the same way. Keep the
    /// two keys worded in parallel so the face and the announcement read alike.
    /// </summary>
    public static readonly ResourceKey MinuteName = ResourceKey.For("time-picker.minute-name");
}
