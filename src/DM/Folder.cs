using System;

namespace DM
{
    /// <summary>
    /// A watched folder in the setup model.
    /// </summary>
    public class Folder : IFolder
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public DateTime? LockedSince { get; set; }

        public LockedState LockedState { get; set; }
    }
}
