/*
 * Supplies the storage provider that each flush tick writes its batch to.
 */
namespace LogSerivce.Interfaces
{
    public interface IProviderDBFactory
    {
        ILogDBProvider Create();
    }
}
