namespace BLCommon
{
    /// <summary>
    /// Row of table StubStrSets: a placeholder for a referenced structure set not yet loaded.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbStubStrSet
    {
        public long ID { get; set; }
        public string SOPInstanceUID { get; set; }
    }
}
