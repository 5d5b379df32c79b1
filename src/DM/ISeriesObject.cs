namespace DM
{
    /// <summary>
    /// An object that belongs to a patient and a series.
    /// </summary>
    public interface ISeriesObject : IDataCommon
    {
        IPatient Patient { get; }

        ISeries Series { get; }
    }
}
