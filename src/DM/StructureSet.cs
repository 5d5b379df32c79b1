using System;
using System.Collections.Generic;
using System.Linq;

namespace DM
{
    /// <summary>
    /// An RT structure set with its ROIs, contour images and referenced series.
    /// </summary>
    public class StructureSet : SeriesObject, IStructureSet
    {
        public StructureSet(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime? StructureSetDateTime { get; set; }

        /// <summary>
        /// The contour images: SOP instance UID and the image, null while it is not read.
        /// </summary>
        public IReadOnlyList<Tuple<string, IImage>> ReferencedContourImages
        {
            get
            {
                return mReferencedContourImages;
            }
        }

        /// <summary>
        /// Replaces the contour image references.
        /// </summary>
        public void SetReferencedContourImages(IEnumerable<Tuple<string, IImage>> _images)
        {
            lock (mLock)
            {
                mReferencedContourImages = _images.ToArray();
            }
        }

        /// <summary>
        /// Sets the image (or null) of every reference to a SOP instance UID; false when none refers to it.
        /// </summary>
        public bool SetContourImage(string _sop_instance_uid, IImage _image)
        {
            lock (mLock)
            {
                Tuple<string, IImage>[] images = mReferencedContourImages.ToArray();
                bool found = false;
                for (int i = 0; i < images.Length; i++)
                {
                    if (images[i].Item1 == _sop_instance_uid)
                    {
                        images[i] = Tuple.Create(_sop_instance_uid, _image);
                        found = true;
                    }
                }
                mReferencedContourImages = images;
                return found;
            }
        }

        public IReadOnlyCollection<ISeries> ReferencedSeries { get; set; } = new ISeries[0];

        public IEnumerable<IROI> ROIs { get; set; } = new IROI[0];

        private readonly object mLock = new object();
        private volatile Tuple<string, IImage>[] mReferencedContourImages = new Tuple<string, IImage>[0];
    }
}
