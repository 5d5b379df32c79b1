namespace DM
{
    /// <summary>
    /// DICOM Radiation Type.
    /// </summary>
    public enum RadiationType
    {
        PHOTON,
        ELECTRON,
        NEUTRON,
        PROTON,
        ION,
    }
}
