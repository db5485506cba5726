namespace TalroVia.Presentation.Views;

/// <summary>Where a row stands in its group: outside any, the group's head, or one of its members.</summary>
public enum BrarivanTableRowGroup { None, Head, Member }
