/*
 * Storage back end: Save consumes the queue and returns the entries it could not store.
 */
using System.Collections.Generic;

namespace LogService.Interfaces
{
    public interface ILogDBProvider
    {
        void Save(Queue<LogMessage> messages, out IEnumerable<LogMessage> unsuccessfulMessages);
    }
}
