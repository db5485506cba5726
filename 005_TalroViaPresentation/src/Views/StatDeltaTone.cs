namespace TalroVia.Presentation.Views;

/// <summary>What the direction means here — never spoken, and never shipped as the only colour.</summary>
public enum StatDeltaTone { Good, Bad, Neutral }
