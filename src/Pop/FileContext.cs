using Dicom;
using DM;

namespace Pop
{
    /// <summary>
    /// What the loader works with while it builds the objects of one file.
    /// </summary>
    internal class FileContext
    {
        public FileContext(IDatasetSource _dataset, string _full_path, IDataModel _data_model, IObjectMap _object_map, IGeneratorID _generator_id, long? _object_id)
        {
            Dataset = _dataset;
            FullPath = _full_path;
            DataModel = _data_model;
            ObjectMap = _object_map;
            GeneratorID = _generator_id;
            ObjectID = _object_id;
            SOPInstanceUID = _dataset.GetText(DicomTag.SOPInstanceUID);
            SeriesInstanceUID = _dataset.GetText(DicomTag.SeriesInstanceUID);
        }

        public IDatasetSource Dataset { get; }

        public string FullPath { get; }

        public IDataModel DataModel { get; }

        public IObjectMap ObjectMap { get; }

        public IGeneratorID GeneratorID { get; }

        /// <summary>
        /// The ID the object has in the database, when it is built from its stored record; else null.
        /// </summary>
        public long? ObjectID { get; }

        public string SOPInstanceUID { get; }

        public string SeriesInstanceUID { get; }
    }
}
