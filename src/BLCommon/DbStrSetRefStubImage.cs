using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table StrSetRefStubImages: a link from a structure set object to a placeholder image.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbStrSetRefStubImage : IStrSetRefStubImageDMA
    {
        public long StructureSetID { get; set; }
        public long StubImageID { get; set; }

        /// <summary>
        /// The placeholder image (StubImageID).
        /// </summary>
        public virtual DbStubImage StubImage { get; set; }
    }
}
