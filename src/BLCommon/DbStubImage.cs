using System.Collections.Generic;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table StubImages: a placeholder for a referenced image not yet loaded.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbStubImage : IStubImageDMA
    {
        /// <summary>
        /// Starts with empty collections.
        /// </summary>
        public DbStubImage()
        {
            StrSetRefStubImages = new HashSet<DbStrSetRefStubImage>();
        }

        public long ID { get; set; }
        public string SOPInstanceUID { get; set; }

        /// <summary>
        /// The structure set links to this placeholder.
        /// </summary>
        public virtual ICollection<DbStrSetRefStubImage> StrSetRefStubImages { get; set; }
    }
}
