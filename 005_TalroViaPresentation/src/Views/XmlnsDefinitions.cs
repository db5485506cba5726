using Avalonia.Metadata;

// The markup names this assembly's own controls (BrarivanTable, SearchField, InlineNotice, ModalLayer …) without a
// prefix, so their namespace joins the Avalonia one.
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "TalroVia.Presentation.Views")]
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "TalroVia.Presentation.Keyboard")]
