/*
 * Lists coarse ROI categories, fewer than the interpreted types.
 */
namespace BL {
    public enum ROITypeGroup {
        EXTERNAL, TARGET, AVOIDANCE, OTHER, UNDEFINED
    }
}
