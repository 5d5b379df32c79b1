using System;

namespace Usuals.EventTools
{
    /// <summary>
    /// Carries the object that was removed.
    /// </summary>
    public class RemovedEventArgs<T> : EventArgs
    {
        public RemovedEventArgs(T _object_removed)
        {
            ObjectRemoved = _object_removed;
        }

        public T ObjectRemoved { get; }
    }
}
