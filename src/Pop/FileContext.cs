using Dicom;
using DM;

namespace Pop
{
    /// <summary>
    /// What the loader works with while it builds the objects of one file.
    /// </summary>
    internal class FileContext
    {
        public FileContext(DicomDataset _dataset, string _full_path, IDataModel _data_model, IObjectMap _object_map, IGeneratorID _generator_id)
        {
            Dataset = _dataset;
            FullPath = _full_path;
            DataModel = _data_model;
            ObjectMap = _object_map;
            GeneratorID = _generator_id;
            SOPInstanceUID = _dataset.GetText(DicomTag.SOPInstanceUID);
            SeriesInstanceUID = _dataset.GetText(DicomTag.SeriesInstanceUID);
        }

        public DicomDataset Dataset { get; }

        public string FullPath { get; }

        public IDataModel DataModel { get; }

        public IObjectMap ObjectMap { get; }

        public IGeneratorID GeneratorID { get; }

        public string SOPInstanceUID { get; }

        public string SeriesInstanceUID { get; }
    }
}
