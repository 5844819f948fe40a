/*
 * Supplies the storage provider that each flush tick writes its batch to.
 */
namespace LogService.Interfaces
{
    public interface IProviderDBFactory
    {
        ILogDBProvider Create();
    }
}
