/*
 * Holds a single settable string property, additionalProperties.
 */
namespace SharedModels.LorneTixEntities
{
    public class PowershellFieldAttribute
    {
        public string additionalProperties { get; set; }
    }
}
