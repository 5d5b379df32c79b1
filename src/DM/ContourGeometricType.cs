namespace DM
{
    /// <summary>
    /// DICOM Contour Geometric Type.
    /// </summary>
    public enum ContourGeometricType
    {
        Point,
        OpenPlanar,
        OpenNonplanar,
        ClosedPlanar,
    }
}
