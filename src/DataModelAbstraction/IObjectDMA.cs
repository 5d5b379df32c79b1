namespace DataModelAbstraction
{
    /// <summary>
    /// Database record of a stored DICOM object (table Objects).
    /// </summary>
    public interface IObjectDMA
    {
    }
}
