namespace TalroVia.Presentation.Views;

/// <summary>What the direction means here — never spoken, and never shipped as the only colour (§1.4 inv. 7).</summary>
public enum StatDeltaTone { Good, Bad, Neutral }
