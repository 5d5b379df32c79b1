using System.Collections.Generic;
using BLCommon;
using DM;
using System.ComponentModel;

namespace BL {
    /// <summary>
    /// Export of plans and related records; property change notifications let the UI follow
    /// ExportInProgress.
    /// </summary>
    public interface IExportDBL : INotifyPropertyChanged {
        bool ExportInProgress {
            get;
        }
        /// <summary>
        /// The name argument is the text written where a name is missing. Returns false when the
        /// export did not complete.
        /// </summary>
        bool Export(IList<IPlan> _plan_list, Dictionary<IPatient, HashSet<IDataCommon>> _data_common_dict, 
            string _output_path, string _name_not_available, IAction _action);
    }
}
