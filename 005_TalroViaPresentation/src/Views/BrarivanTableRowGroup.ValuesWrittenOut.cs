/*
 * How a table row groups: none, group head, or member.
 */
namespace TalroVia.Presentation.Views;

public enum BrarivanTableRowGroup
{
    None = 0,
    Head = 1,
    Member = 2,
}
