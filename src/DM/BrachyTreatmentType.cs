namespace DM
{
    /// <summary>
    /// DICOM Brachy Treatment Type; None for an external beam plan.
    /// </summary>
    public enum BrachyTreatmentType
    {
        None,
        MANUAL,
        HDR,
        MDR,
        LDR,
        PDR,
    }
}
