using System.Collections.Generic;

namespace BLCommon
{
    /// <summary>
    /// Progress and status of a running task, as the UI shows it.
    /// </summary>
    public interface IAction
    {
        bool TaskInProgress { get; set; }

        int ProgressMax { get; set; }

        int ProgressState { get; set; }

        ICollection<string> StatusInformation { get; }
    }
}
