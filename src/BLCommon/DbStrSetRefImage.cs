using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table StrSetRefImages: a link from a structure set object to an image object it references.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbStrSetRefImage : IStrSetRefImageDMA
    {
        public long StructureSetID { get; set; }
        public long ImageID { get; set; }
    }
}
