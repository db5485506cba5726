namespace TalroVia.Presentation.Views;

/// <summary>
/// What a host does with the page behind a modal. A column set aside in a
/// grid is still the page, so it is always
/// translucent; full-page printed output adds opaque mode on top.
/// </summary>
public enum ModalScrim { Translucent, Opaque }
