namespace TalroVia.Presentation.Views;

/// <summary>Where a modal settles once pasted in beside a list rather than ported whole.</summary>
public enum ModalDialogPlacement { Centre = 1, InlineEnd = 2 }
