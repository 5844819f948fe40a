/*
 * Value kinds a setting can be tagged with: text, number, flag.
 */
namespace ConfigManager.Enums
{
    public enum ConfigPropertyType
    {
        String,
        Number,
        Bool
    }
}
