/*
 * Lists ROI interpreted types, with UNKNOWN and UNDEFINED placed before the named types, so that
 * interpreted-type strings map onto a fixed set of members.
 */
namespace BL
{
    public enum RT_ROIInterpretedType {
        UNKNOWN, UNDEFINED,
        EXTERNAL,
        PTV,
        CTV,
        GTV,
        TREATED_VOLUME,
        IRRAD_VOLUME,
        BOLUS,
        AVOIDANCE,
        ORGAN,
        MARKER,
        REGISTRATION,
        ISOCENTER,
        CONTRAST_AGENT,
        CAVITY,
        BRACHY_CHANNEL,
        BRACHY_ACCESSORY,
        BRACHY_SRC_APP,
        BRACHY_CHNL_SHLD,
        SUPPORT,
        FIXATION,
        DOSE_REGION,
        CONTROL
    }
}
