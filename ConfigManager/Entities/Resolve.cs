/*
 * Links one subscription to its callback. DoAction passes a computed value to the action set by
 * Subscribe, and Dispose raises OnDisposable, then drops both the action and the handlers.
 */
using System;

namespace ConfigManager.Entities
{
    public class Resolve<T> : IDisposable
    {
        private Action<T> _action;

        public event EventHandler OnDisposable;

        public IDisposable Subscribe(Action<T> subscriber)
        {
            _action = subscriber;
            return this;
        }

        public void DoAction(T result)
        {
            _action?.Invoke(result);
        }

        public void Dispose()
        {
            OnDisposable?.Invoke(this, new EventArgs());
            _action = null;
            OnDisposable = null;
        }
    }
}
