namespace BLCommon
{
    /// <summary>
    /// Row of table ApplicationSetups: an application setup of a plan object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbApplicationSetup
    {
        public long ID { get; set; }
        public long PlanObjectID { get; set; }
        public int? ApplicationSetupNumber { get; set; }
        public string ApplicationSetupName { get; set; }
        public string ApplicationSetupType { get; set; }
    }
}
