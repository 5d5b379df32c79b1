using System;

namespace BLCommon
{
    /// <summary>
    /// Row of table Plans: the plan details of an object.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbPlan
    {
        public long ID { get; set; }
        public long ObjectID { get; set; }
        public long? FORID { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string Intent { get; set; }
        public int BrachyTreatmentType { get; set; }
        public int PlanType { get; set; }
        public int ExternalSubtype { get; set; }
        public int? ApprovalStatus { get; set; }
        public string ReviewerName { get; set; }
        public DateTime? PlanDateTime { get; set; }
        public DateTime? CreationDateTime { get; set; }
        public DateTime? ReviewDateTime { get; set; }

        /// <summary>
        /// The object (ObjectID).
        /// </summary>
        public virtual DbObject Object { get; set; }
    }
}
