namespace DM
{
    /// <summary>
    /// DICOM Beam Type.
    /// </summary>
    public enum BeamType
    {
        STATIC,
        DYNAMIC,
    }
}
