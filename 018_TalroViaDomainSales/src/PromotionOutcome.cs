namespace TalroVia.Domain.Sales;

/// <summary>What became of a promotion on a line, so the bill can say why it did or did not apply.</summary>
public enum PromotionOutcome
{
    /// <summary>No promotion matched the line.</summary>
    None = 0,

    /// <summary>The promotion was applied.</summary>
    Applied = 1,

    /// <summary>A manual discount on the line was better.</summary>
    BeatenByManual = 2,

    /// <summary>The group's price or percentage was better.</summary>
    BeatenByGroup = 3,

    /// <summary>Another promotion was chosen instead.</summary>
    NotChosen = 4,

    /// <summary>The line's discount choice left the promotion out.</summary>
    SetAside = 5,
}
