using System;
using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// A DICOM series and the objects read into it, ordered by instance number; thread-safe.
    /// </summary>
    public class Series : DataCommon, ISeries
    {
        /// <summary>
        /// A series with its series instance UID.
        /// </summary>
        public Series(string _series_instance_uid) : base(_series_instance_uid)
        {
        }

        public IPatient Patient { get; set; }

        /// <summary>
        /// The series instance UID.
        /// </summary>
        public string Name
        {
            get
            {
                return UID;
            }
        }

        public string Modality { get; set; }

        public int? SeriesNumber { get; set; }

        public string Description { get; set; }

        public DateTime? SeriesDateTime { get; set; }

        public IFrameOfReference FOR { get; set; }

        /// <summary>
        /// A copy of the objects, by instance number.
        /// </summary>
        public IEnumerable<IDataCommon> Objects
        {
            get
            {
                lock (mObjects)
                {
                    return mObjects.ToArray();
                }
            }
        }

        public int ObjectsCount
        {
            get
            {
                lock (mObjects)
                {
                    return mObjects.Count;
                }
            }
        }

        public IDataProvider DataProvider { get; set; }

        /// <summary>
        /// Adds an object at its place by instance number; false when it is there already.
        /// </summary>
        public bool AddObject(IDataCommon _object)
        {
            lock (mObjects)
            {
                if (mObjects.Contains(_object))
                {
                    return false;
                }
                int index = mObjects.Count;
                while (index > 0 && Compare(mObjects[index - 1], _object) > 0)
                {
                    index--;
                }
                mObjects.Insert(index, _object);
                return true;
            }
        }

        public bool RemoveObject(IDataCommon _object)
        {
            lock (mObjects)
            {
                return mObjects.Remove(_object);
            }
        }

        /// <summary>
        /// By instance number (none last), then by UID.
        /// </summary>
        private static int Compare(IDataCommon _a, IDataCommon _b)
        {
            int? number_a = (_a as SeriesObject)?.InstanceNumber;
            int? number_b = (_b as SeriesObject)?.InstanceNumber;
            if (number_a != number_b)
            {
                if (!number_a.HasValue)
                {
                    return 1;
                }
                if (!number_b.HasValue)
                {
                    return -1;
                }
                return number_a.Value.CompareTo(number_b.Value);
            }
            return string.CompareOrdinal(_a.UID, _b.UID);
        }

        private readonly List<IDataCommon> mObjects = new List<IDataCommon>();
    }
}
