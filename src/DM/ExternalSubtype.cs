namespace DM
{
    /// <summary>
    /// Radiation of an external beam plan.
    /// </summary>
    public enum ExternalSubtype
    {
        None,
        Photon,
        Electron,
        Proton,
        Neutron,
        Ion,
    }
}
