/*
 * Entry states are Idle 0, the default, then Typing 1 and Scan 2.
 */
namespace TalroVia.Presentation.Sales;

public enum EntryIntent
{
    Idle = 0,

    Typing,

    Scan
}
