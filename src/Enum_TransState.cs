/*
 * Lifecycle states that CHCDBHandler records for its single database transaction.
 */
namespace HCLanguagePack
{	
	internal enum Enum_TransState
	{
		Begin = 1,
		Started = 2,
		RolledBack = 3,
		Commited = 4,
		NotTransaction = 5
	}
}
