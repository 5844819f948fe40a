/*
 * Pairs a property name with the callback run when that property changes; Dispose clears the
 * callback, so later notifications skip it.
 */
using System;

namespace ConfigManager.Entities
{
    internal class Subscriber : IDisposable
    {
        public Subscriber(string name, Action action)
        {
            Name = name;
            Resolver = action;
        }

        public string Name { get; private set; }

        public Action Resolver { get; private set; }

        public void Dispose()
        {
            Resolver = null;
        }
    }
}
