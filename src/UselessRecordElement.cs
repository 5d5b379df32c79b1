/*
 * Read-only pair of an optional object ID and a list of file IDs, both set once; the list
 * reference is kept as given.
 */
using System;
using System.Collections.Generic;

namespace BL
{
    public class UselessRecordElement
    {
        public UselessRecordElement(long? _object_id, IList<Int64> _file_ids)
        {
            ObjectID = _object_id;
            FileIDs = _file_ids;
        }

        public long? ObjectID
        {
            get;
        }

        public IList<Int64> FileIDs
        {
            get;
        }
    }
}
