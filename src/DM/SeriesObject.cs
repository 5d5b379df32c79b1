namespace DM
{
    /// <summary>
    /// A DICOM object that belongs to a patient and a series.
    /// </summary>
    public abstract class SeriesObject : DataCommon, ISeriesObject
    {
        protected SeriesObject(string _uid) : base(_uid)
        {
        }

        public IPatient Patient { get; set; }

        public ISeries Series { get; set; }

        /// <summary>
        /// DICOM Instance Number; orders the objects of a series.
        /// </summary>
        public int? InstanceNumber { get; set; }
    }
}
