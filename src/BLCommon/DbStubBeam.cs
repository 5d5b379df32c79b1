namespace BLCommon
{
    /// <summary>
    /// Row of table StubBeams: a placeholder for a beam of a placeholder plan.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbStubBeam
    {
        public long ID { get; set; }
        public long StubPlanObjectID { get; set; }
        public int? Number { get; set; }

        /// <summary>
        /// The placeholder plan (StubPlanObjectID).
        /// </summary>
        public virtual DbStubPlan StubPlan { get; set; }
    }
}
