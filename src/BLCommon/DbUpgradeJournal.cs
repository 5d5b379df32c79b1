using System;

namespace BLCommon
{
    /// <summary>
    /// Row of table DbUpgradeJournal: one database upgrade step.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbUpgradeJournal
    {
        public long ID { get; set; }
        public long FromVersion { get; set; }
        public long ToVersion { get; set; }
        public DateTime UpgradedOn { get; set; }
    }
}
