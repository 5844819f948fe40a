/*
 * Enumerates request kinds: Unknown as the zero default, data requests and health checks.
 */
namespace SharedModels.Enums
{
    public enum RequestTypes
    {
        Unknown = 0,
        Data = 1,
        Healthcheck = 2
    }
}
