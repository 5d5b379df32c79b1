namespace DM
{
    /// <summary>
    /// Lock state of a watched folder; the numbers match BLCommon.FolderInfo.LockedState.
    /// </summary>
    public enum LockedState
    {
        /// <summary>
        /// The folder may be changed.
        /// </summary>
        Unlocked = 0,
        /// <summary>
        /// The folder is being loaded.
        /// </summary>
        Pending = 1,
        /// <summary>
        /// The folder has been loaded.
        /// </summary>
        Locked = 2,
    }
}
