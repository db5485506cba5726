/*
 * Which side, debit or credit, an account's balance normally sits on.
 */
namespace TalroVia.Domain.Finance;

public enum NormalBalance { Debit = 1, Credit = 2 }
