namespace DM
{
    /// <summary>
    /// How a data provider reads frames: separately per frame, or all at once.
    /// </summary>
    public enum ProviderType
    {
        SeparateDataLoad,
        BulkDataLoad,
        frames_dictionary = SeparateDataLoad,
        all_frames_raw_data = BulkDataLoad,
    }
}
