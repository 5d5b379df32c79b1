namespace DM
{
    /// <summary>
    /// Creates the folder objects of the setup model.
    /// </summary>
    public class SetupDMFactory : ISetupDMFactory
    {
        public IFolders CreateFolders()
        {
            return new Folders();
        }

        public IFolder CreateFolder()
        {
            return new Folder();
        }
    }
}
