using System.Collections.Generic;
using System.Threading;
using BLCommon;
using DM;

namespace Pop
{
    /// <summary>
    /// Reads DICOM files into a data model, linking objects through the data model's object map; thread-safe.
    /// </summary>
    public interface ILoader
    {
        /// <summary>
        /// Reads every file under the folder (recursively, in parallel); files that are not DICOM are skipped.
        /// Throws OperationCanceledException when cancelled.
        /// </summary>
        void LoadDICOMFromFolder(IListedDirectory _directory, IDataModel _data_model, IAction _action, IObjectMap _object_map, CancellationToken _cancellation_token, IDatabaseBL _databaseBL, IGeneratorID _generator_id, IFilePathCollector _files_collector, ILoadingInformations _loading_informations, int _file_paralel_divider);

        /// <summary>
        /// Reads the files in the order given; files that are not DICOM are skipped.
        /// </summary>
        void LoadDICOMFromIndividualFiles(IEnumerable<FilePath> _file_paths, IDataModel _data_model, IAction _action, IObjectMap _object_map, CancellationToken _cancellation_token, IDatabaseBL _databaseBL, IGeneratorID _generator_id);

        /// <summary>
        /// Reads what a complete object leaves for later: the contours of a structure set's ROIs (for a plan, of its structure set).
        /// </summary>
        void LoadAdditionalData(IDataCommon _object, IDataModel _data_model, IAction _action, IObjectMap _object_map, CancellationToken _cancellation_token);

        /// <summary>
        /// Takes out of the data model what was read from the files: an object with no file left is removed,
        /// or becomes a stub (NotLoaded) while other objects still refer to it.
        /// </summary>
        void RemoveDICOMFromIndividualFiles(IEnumerable<FilePath> _file_paths, IDataModel _data_model, IObjectMap _object_map);
    }
}
