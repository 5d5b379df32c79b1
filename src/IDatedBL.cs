/*
 * Declares a contract for finding the newest timestamp of a series, a structure set or a set of
 * data objects.
 */
using DM;
using System;
using System.Collections.Generic;

namespace BL {
    public interface IDatedBL {
        DateTime? GetNewestDateTime(ISeries _series);
        DateTime? GetNewestDateTime(IStructureSet _structure_set);
        DateTime? GetNewestDateTime(IEnumerable<IDataCommon> _data_common);
    }
}
