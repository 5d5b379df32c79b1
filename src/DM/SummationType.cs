/*
 * Enumerates dose summation types from PLAN to UNKNOWN; members use default numbering, so their
 * integer values follow this order from zero.
 */
namespace DM
{
    /// <summary>
    /// DICOM Dose Summation Type.
    /// </summary>
    public enum SummationType
    {
        PLAN,
        MULTI_PLAN,
        FRACTION,
        BEAM,
        BRACHY,
        FRACTION_SESSION,
        BEAM_SESSION,
        BRACHY_SESSION,
        CONTROL_POINT,
        RECORD,
        PLANBEAMSSUM,
        PLANNEDTAUPASSESSUM,
        UNKNOWN,
    }
}
