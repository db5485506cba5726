namespace TalroVia.Presentation.Views;

/// <summary>Whether a change is getting bigger or smaller — never itself good or bad.</summary>
public enum StatDeltaDirection { Up, Down, Flat }
