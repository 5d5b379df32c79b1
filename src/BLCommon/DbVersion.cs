namespace BLCommon
{
    /// <summary>
    /// Row of table DbVersion: the database version (one row, ID 0).
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbVersion
    {
        public int ID { get; set; }
        public long Version { get; set; }
    }
}
