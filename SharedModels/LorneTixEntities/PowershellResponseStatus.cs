/*
 * Declares a two-member status enum whose default value is SUCCESS.
 */
namespace SharedModels.LorneTixEntities
{
    public enum PowershellResponseStatus
    {
		/// <summary>
		/// SUCCESS is zero, so an unset status reads as SUCCESS.
		/// </summary>
		SUCCESS,
		FAILURE
    }
}
