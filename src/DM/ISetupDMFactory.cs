namespace DM
{
    /// <summary>
    /// Creates the folder objects of the setup model.
    /// </summary>
    public interface ISetupDMFactory
    {
        IFolders CreateFolders();

        IFolder CreateFolder();
    }
}
