using System;

namespace Usuals.EventTools
{
    /// <summary>
    /// Carries the object that was added.
    /// </summary>
    public class AddedEventArgs<T> : EventArgs
    {
        public AddedEventArgs(T _object_added)
        {
            ObjectAdded = _object_added;
        }

        public T ObjectAdded { get; }
    }
}
