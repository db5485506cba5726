namespace TalroVia.Domain.Finance;

/// <summary>How a card's receipt reaches the bank account it is deposited into.</summary>
public enum CardSettleMode
{
    /// <summary>Every receipt for the card credits the linked account directly.</summary>
    Automatic = 1,

    /// <summary>A receipt sits in the as-received waiting account and settles into the linked account when a cash management user approves it.</summary>
    WithApproval = 2,

    /// <summary>A receipt sits in the as-received waiting account; a cash management user transfers it to the linked account.</summary>
    Manual = 3,

    /// <summary>The other names callers use for <see cref="Automatic"/>, the mode a new account starts in.</summary>
    AutomaticGateway = Automatic,
    Summary = Automatic,
}
