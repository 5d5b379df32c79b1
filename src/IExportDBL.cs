using System.Collections.Generic;
using System.ComponentModel;
using BLCommon;
using DM;

namespace BL
{
  /// <summary>
  /// Provides services for export of planning assets and associated files. 
  /// Property change notifications let the UI follow ExportInProgress.
  /// </summary>
  public interface IExportDBL : INotifyPropertyChanged
  {
    /// <summary>
    /// True while an export runs.
    /// </summary>
    bool ExportInProgress { get; }

    /// <summary>
    /// This method exports planning asset and associated files to the destination provided
    /// </summary>
    /// <param name="_plan_list">List of plans</param>
    /// <param name="_data_common_dict">Patient_DataCommon dictionary</param>
    /// <param name="_output_path">Root output path for the exported files</param>
    /// <param name="_name_not_available">Default name when patient name not available</param>
    /// <param name="_action">Action object for status updates. Caller can pass null value</param>
    /// <returns>False when the export did not complete</returns>
    bool Export(IList<IPlan> _plan_list, Dictionary<IPatient, HashSet<IDataCommon>> _data_common_dict, string _output_path, string _name_not_available, IAction _action);

    /// <summary>
    /// This method exports planning asset and associated files of patient to the destination provided
    /// </summary>
    /// <param name="patient_data">Patient to export</param>
    /// <param name="_storage_services">File operations used for the export</param>
    /// <param name="_file_path_format">File and directory format <see cref="string.Format()"/>. Format argument is filename</param>
    /// <param name="_folder_name_decoration_format">Folder name decoration <see cref="string.Format()"/></param>
    /// <param name="_name_not_available">Default name when patient name not available</param>
    /// <param name="_action">Action object for status updates. Caller can pass null value, if the (s)he does not want receive update notifications</param>
    /// <returns></returns>
    bool ExportPatientData(IDictionary<IPatient, HashSet<IDataCommon>> patient_data, IStorageServices _storage_services, string _file_path_format, string _folder_name_decoration_format, string _name_not_available, IAction _action);
  }
}
