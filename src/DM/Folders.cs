using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// The list of watched folders in the setup model.
    /// </summary>
    public class Folders : IFolders
    {
        public IReadOnlyList<IFolder> FoldersList { get; private set; } = new List<IFolder>();

        public void ApplyFolders(IEnumerable<IFolder> _folders)
        {
            FoldersList = new List<IFolder>(_folders);
        }
    }
}
