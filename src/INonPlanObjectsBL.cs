/*
 * Declares a holder for a set of non-plan data objects, with their newest date found through
 * IDatedBL, a release call and an update event.
 */
using DM;
using System;
using System.Collections.Generic;

namespace BL {
    public interface INonPlanObjectsBL {
        HashSet<IDataCommon> Objects { get;  }
        DateTime? GetNewestDateTime(IDatedBL _dated_bl);
        void Release();
        event EventHandler<EventArgs> NonPlanObjectsUpdated;    
    }
}
