// GENERIC AVALONIA SURFACE. No checklist screen consumes this yet, and none should grow one of their own.
namespace TalroVia.Presentation.Views;

/// <summary>Pending and Done are informational; Running is the one live state.</summary>
public enum ChecklistState { Pending, Running, Done }
