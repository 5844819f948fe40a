namespace SharedModels.LorneTixEntities
{
    public class PowershellFeildAttribute
    {
        public string additionalProperties { get; set; }
    }
}
