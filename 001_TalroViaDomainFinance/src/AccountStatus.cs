/*
 * The two states an account can hold, stored as 1 and 2.
 */
namespace TalroVia.Domain.Finance;

public enum AccountStatus { Active = 1, Archived = 2 }
