namespace BL
{
    /// <summary>
    /// Plan open state
    /// </summary>
    public enum CanOpenPlanState_BL
    {
        /// <summary>
        /// plan is not available
        /// </summary>
        PLAN_NOT_AVAILABLE,
        /// <summary>
        /// plan is available to open
        /// </summary>
        PLAN_TO_OPEN,
        /// <summary>
        /// plan is missing structureset
        /// </summary>
        PLAN_MISSING_STRUCTURESET,
        /// <summary>
        /// plan is missing images
        /// </summary>
        PLAN_MISSING_IMAGES,
    }

    /// <summary>
    /// Series open state
    /// </summary>
    public enum CanOpenSeriesState_BL
    {
        /// <summary>
        /// Series can be opened.
        /// </summary>
        SERIES_TO_OPEN,
        /// <summary>
        /// Some of the series images are missing.
        /// </summary>
        SERIES_MISSING_IMAGES,
        /// <summary>
        /// The series has no images.
        /// </summary>
        SERIES_NO_IMAGES,
    }

    /// <summary>
    /// Folders state
    /// </summary>
    public enum FoldersState
    {
        /// <summary>
        /// The state is not yet known.
        /// </summary>
        UNDEFINED,
        UNCHANGED,
        ADDED,
        REMOVED,
        RENAMED,
        CHANGED,
        /// <summary>
        /// Added and renamed.
        /// </summary>
        ADDED_RENAMED,
    }
}
