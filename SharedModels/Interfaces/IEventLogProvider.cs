using System;

namespace SharedModels.Interfaces
{
    /// <summary>
    /// A log provider that writes to the system event log.
    /// </summary>
    public interface IEventLogProvider : ILogProvider, IDisposable
    {
    }
}
