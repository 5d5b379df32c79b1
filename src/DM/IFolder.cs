using System;

namespace DM
{
    /// <summary>
    /// A watched folder in the setup model.
    /// </summary>
    public interface IFolder
    {
        string Name { get; set; }

        string Path { get; set; }

        DateTime? LockedSince { get; set; }

        LockedState LockedState { get; set; }
    }
}
