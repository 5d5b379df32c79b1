using BLCommon;
using DM;
using Log;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Usuals;

namespace BL
{
  /// <summary>
  /// Exports plan data per patient and reports whether an export is running through
  /// PropertyChanged.
  /// </summary>
  public class ExportDBL : IExportDBL, INotifyPropertyChanged
  {
    private object mExportInProgressLock = new object();
    private bool mExportInProgress;

    public ExportDBL()
    {
    }

    #region Interface implementations

    public bool ExportInProgress
    {
      get
      {
        bool value = false;
        lock (mExportInProgressLock)
        {
          value = mExportInProgress;
        }
        return value;
      }
      // The event is raised outside the lock, and only when the value actually changes.
      private set
      {
        bool notify = false;
        lock (mExportInProgressLock)
        {
          if (value != mExportInProgress)
          {
            mExportInProgress = value;
            notify = true;
          }
        }
        if (notify)
        {
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// This method exports planning asset and associated files to the destination provided
    /// </summary>
    /// <param name="_plan_list">List of plans</param>
    /// <param name="_data_common_dict">Patient_DataCommon dictionary</param>
    /// <param name="_output_path">Root output path for the exported files</param>
    /// <param name="_name_not_available">Default name when patient name not available</param>
    /// <param name="_action">Action object for status updates. Caller can pass null value</param>
    /// <returns></returns>
    public bool Export(IList<IPlan> _plan_list, Dictionary<IPatient, HashSet<IDataCommon>> _data_common_dict, string _output_path, string _name_not_available, IAction _action)
    {
      if (_plan_list == null)
      {
        return false;
      }

      StartExport();

      if (_action != null)
      {
        _action.TaskInProgress = true;
      }

      // Common data

      Dictionary<IPatient, HashSet<IDataCommon>> merged_data_common_dictionary = new Dictionary<IPatient, HashSet<IDataCommon>>();
      // A null dictionary adds no files (MergeCommonData returns -1 for it).
      int total_file_number = _data_common_dict == null ? 0 : MergeCommonData(_data_common_dict, merged_data_common_dictionary);

      // Plan data

      total_file_number += MergePlanData(_plan_list, merged_data_common_dictionary);

      ILogger logger = LogManager.GetLogger();
      string msg = string.Format("User action: Exported {0} file{1}", total_file_number, total_file_number == 1 ? "" : "s");
      logger.Info(msg);

      if (_action != null)
      {
        _action.ProgressMax = total_file_number;
      }
      
      IStorageServices storage_services = new WindowsStorageServices();
      var now_date = System.DateTime.Today;
      // Gives a yyyyMMdd folder prefix, for example 20240305_PatientName.
      string today = now_date.Year.ToString() + now_date.Month.ToString("00") + now_date.Day.ToString("00");
      // The {0} placeholder takes the patient folder name and {1} takes the file name.
      string file_path_format = _output_path + Path.DirectorySeparatorChar + today + "_{0}" + Path.DirectorySeparatorChar + "{1}";
      string folder_name_decoration_format = "{0}_";
      bool export_result = ExportPatientData(merged_data_common_dictionary, storage_services, file_path_format, folder_name_decoration_format, _name_not_available, _action);

      EndExport();

      if (_action != null)
      {
        _action.TaskInProgress = false;
      }

      return export_result;
    }

    public bool ExportPatientData(IDictionary<IPatient, HashSet<IDataCommon>> patient_data, IStorageServices _storage_services, string _file_path_format, string _folder_name_decoration_format, string _name_not_available, IAction _action)
    {
      if (patient_data == null)
      {
        return false;
      }

      int copied_file_number = 0;

      foreach (KeyValuePair<IPatient, HashSet<IDataCommon>> pair in patient_data)
      {
        IPatient patient = pair.Key;
        HashSet<IDataCommon> data = pair.Value;

        string patient_name = patient.Name;

        string patient_name_valid;
        if (!_storage_services.GetValidFolderName(patient_name, out patient_name_valid))
        {
          patient_name_valid = _name_not_available;
        }

        int folder_name_decorator = 1;
        bool skip_patient = false;
        string temp_folder_name = patient_name_valid;

        // When the target folder exists, "{0}_" is put in front of the name and numbered from 02,
        // giving 02_Name, 03_Name and so on.
        while (_storage_services.Exists(string.Format(_file_path_format, temp_folder_name, "")))
        {
          if (folder_name_decorator == 1)
          {
            patient_name = _folder_name_decoration_format + EscapeBraces(patient_name_valid);
          }

          folder_name_decorator++;

          // patient_name now holds the format string; the braces of the name were doubled so that
          // they stay literal.
          temp_folder_name = string.Format(patient_name, folder_name_decorator.ToString("00"));

          // If no valid name can be made, the whole patient is counted as processed and its folder
          // name is reported as a status entry.
          if (!_storage_services.GetValidFolderName(temp_folder_name, out temp_folder_name))
          {
            skip_patient = true;
            break;
          }
        }

        if (skip_patient)
        {
          if (_action != null)
          {
            _action.StatusInformation.Add(temp_folder_name);
          }

          copied_file_number += data.Count;
          if (_action != null)
          {
            _action.ProgressState = copied_file_number;
          }
          continue;
        }

        int file_number = 0;
        IEnumerable<string> source_paths = GetSourcePaths(data);
        foreach (var source_path in source_paths)
        {
          copied_file_number++;
          file_number++;
          if (_action != null)
          {
            _action.ProgressState = copied_file_number;
          }

          if (source_path == null)
          {
            if (_action != null)
            {
              _action.StatusInformation.Add("Null Source Path");
            }

            continue;
          }

          string source_path_last = _storage_services.GetFileName(source_path);
          // The {0} left in the file name passes the outer string.Format as it is (it is an
          // argument there) and is filled by Copy; the braces of the names are doubled so that
          // Copy's format keeps them.
          string file_name = EscapeBraces(_storage_services.GetFileNameWithoutExtension(source_path_last)) + "{0}" + EscapeBraces(_storage_services.GetExtension(source_path_last));

          string target_path = string.Format(_file_path_format, EscapeBraces(temp_folder_name), file_name);
          bool file_copied = _storage_services.Copy(source_path, target_path);

          if (!file_copied && _action != null)
          {
            _action.StatusInformation.Add(source_path);
          }
        }

        // Data items without any sources yield no path, so they are counted here to keep progress
        // equal to the total.
        copied_file_number += data.Count - file_number;
        if (_action != null)
        {
          _action.ProgressState = copied_file_number;
        }
      }

      return true;
    }

    #endregion Interface implementations

    public event PropertyChangedEventHandler PropertyChanged;

    #region utility

    /// <summary>
    /// This method extract all planning common data including RT images
    /// </summary>
    /// <param name="_plan">Selected plan</param>
    /// <returns></returns>
    private IList<IDataCommon> GetPlanCommonData(IPlan _plan)
    {
      if (_plan == null)
      {
        return null;
      }

      IList<IDataCommon> plan_info = new List<IDataCommon>();

      // Add plan file to export list

      if (_plan.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete)
      {
        plan_info.Add(_plan);
      }

      // Add STR file to export list

      IStructureSet structure_set = _plan.StructureSet;
      if (structure_set != null && structure_set.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete)
      {
        plan_info.Add(structure_set);
      }

      // Add CT images to export list

      if (structure_set != null && structure_set.ReferencedContourImages?.Count > 0)
      {
        // Item2 of each referenced contour image is the image object; null entries are skipped
        // below.
        var images = structure_set.ReferencedContourImages.Select(x => x.Item2);

        foreach (var contour_image in images)
        {
          if (contour_image != null && contour_image.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete)
          {
            plan_info.Add(contour_image);
          }
        }
      }

      // Add Dose file to export list

      if (_plan != null && _plan.NumberOfDoses > 0)
      {
        foreach (IDose dose in _plan.Doses)
        {
          if (dose != null && dose.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete)
          {
            plan_info.Add(dose);
          }
        }
      }

      // Add RT images to export list

      if (_plan.RTImages?.Count > 0)
      {
        foreach (IRTImage rt_image in _plan.RTImages)
        {
          if (rt_image != null && rt_image.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete)
          {
            plan_info.Add(rt_image);
          }
        }
      }

      return plan_info;
    }

    /// <summary>
    /// This method returns initial source file paths of the source data provider
    /// </summary>
    /// <param name="_data_common_set">Hashset of IData common objects</param>
    /// <returns></returns>
    private IEnumerable<string> GetSourcePaths(HashSet<IDataCommon> _data_common_set)
    {
      if (_data_common_set == null)
      {
        yield break;
      }

      foreach (IDataCommon dc in _data_common_set)
      {
        // Continue for files without source

        if (dc.DataSourceInfoInterface.Sources.Count == 0)
        {
          continue;
        }

        // Returns first available source

        string source_path = null;
        foreach (var source_info in dc.DataSourceInfoInterface.Sources)
        {
          if (source_info.SourceAvailable)
          {
            source_path = source_info.Source;
            break;
          }
        }

        yield return source_path;
      }
    }

    private void StartExport()
    {
      ExportInProgress = true;
    }

    private void EndExport()
    {
      ExportInProgress = false;
    }

    /// <summary>
    /// Notifies that some object property has been changed
    /// </summary>
    /// <param name="propertyName"></param>
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      if (PropertyChanged != null)
      {
        PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }
    }


    /// <summary>
    /// This method merges common files within export list with initially available plan common files
    /// </summary>
    /// <param name="_data_common_dict">Export common files</param>
    /// <param name="_merged_data_common_dict">Merged export list</param>
    /// <returns>Number of added files</returns>
    internal int MergeCommonData(Dictionary<IPatient, HashSet<IDataCommon>> _data_common_dict, Dictionary<IPatient, HashSet<IDataCommon>> _merged_data_common_dict)
    {
      if (_data_common_dict == null || _merged_data_common_dict == null)
      {
        return -1;
      }

      int count = 0;

      foreach (KeyValuePair<IPatient, HashSet<IDataCommon>> pair in _data_common_dict)
      {
        IPatient patient = pair.Key;

        if (!_merged_data_common_dict.ContainsKey(patient))
        {
          _merged_data_common_dict.Add(patient, new HashSet<IDataCommon>());
        }

        HashSet<IDataCommon> merged_dc_set = _merged_data_common_dict[patient];

        foreach (IDataCommon dc in pair.Value)
        {
          // Incomplete items are left out here, while MergePlanData relies on GetPlanCommonData
          // for that filter.
          if (merged_dc_set.Contains(dc) || dc.CompletenessStateInterface.CompletenessState != CompletenessStateType.Complete)
            continue;
          merged_dc_set.Add(dc);
          count++;
        }
      }

      return count;
    }

    /// <summary>
    /// This method merges common files within export list with initially available plan common files
    /// </summary>
    /// <param name="_plan_list">Export plan list</param>
    /// <param name="_merged_data_common_dict">Merged export list</param>
    /// <returns>Number of added files</returns>
    internal int MergePlanData(IList<IPlan> _plan_list, Dictionary<IPatient, HashSet<IDataCommon>> _merged_data_common_dict)
    {
      if (_plan_list == null || _merged_data_common_dict == null)
      {
        return -1;
      }

      int count = 0;

      foreach (IPlan plan in _plan_list)
      {
        IPatient patient = plan.Patient;
        IList<IDataCommon> plan_data_common = GetPlanCommonData(plan);
        // GetPlanCommonData returns null for a null plan, but the plan has already been
        // dereferenced one line above.
        if (plan_data_common.Count == 0)
        {
          continue;
        }

        if (!(_merged_data_common_dict.ContainsKey(patient)))
        {
          _merged_data_common_dict.Add(patient, new HashSet<IDataCommon>());
        }

        HashSet<IDataCommon> merged_dc_set = _merged_data_common_dict[patient];

        foreach (IDataCommon dc in plan_data_common)
        {
          if (merged_dc_set.Contains(dc))
            continue;
          merged_dc_set.Add(dc);
          count++;
        }
      }

      return count;
    }

    /// <summary>
    /// Doubles the braces of a name that goes into a format string.
    /// </summary>
    private static string EscapeBraces(string _name)
    {
      return _name.Replace("{", "{{").Replace("}", "}}");
    }
    #endregion utility
  }
}
