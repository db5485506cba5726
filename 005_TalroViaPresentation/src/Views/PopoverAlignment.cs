namespace TalroVia.Presentation.Views;

/// <summary>Which edge of the anchor the popover's leading one meets.</summary>
public enum PopoverAlignment { Start, End }
