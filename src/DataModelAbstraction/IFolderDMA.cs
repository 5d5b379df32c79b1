namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored watched root folder (table Folders).
    /// </summary>
    public interface IFolderDMA
    {
    }
}
