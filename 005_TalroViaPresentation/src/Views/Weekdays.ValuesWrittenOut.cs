/*
 * Bit flags for weekdays, Monday as 1 up to Sunday as 64; Saturday|Sunday is 96.
 */
namespace TalroVia.Presentation.Views;

using System;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Attendance)]
[Flags]
public enum Weekdays
{
    None = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 4,
    Thursday = 8,
    Friday = 16,
    Saturday = 32,
    Sunday = 64,
}
