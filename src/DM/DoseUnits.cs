namespace DM
{
    /// <summary>
    /// DICOM Dose Units: GY, RELATIVE, or NONE when absent.
    /// </summary>
    public enum DoseUnits
    {
        NONE,
        GY,
        RELATIVE,
    }
}
