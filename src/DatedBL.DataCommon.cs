using System;
using System.Collections.Generic;

using DM;

namespace BL
{
  public partial class DatedBL
  {
    /// <summary>
    /// The newest date among the objects; null objects and objects without a date are skipped,
    /// and null is returned when no date is found. A series or structure set counts with the
    /// date its own overload gives (a series holds no creation date of its own); any other
    /// object with its creation date.
    /// </summary>
    public DateTime? GetNewestDateTime(IEnumerable<IDataCommon> _data_common)
    {
      DateTime? newest = null;
      if (_data_common == null)
        return newest;

      foreach (IDataCommon data_common in _data_common)
      {
        DateTime? date_time;
        if (data_common is ISeries series)
          date_time = GetNewestDateTime(series);
        else if (data_common is IStructureSet structure_set)
          date_time = GetNewestDateTime(structure_set);
        else
          date_time = data_common?.CreationDateTime;
        if (date_time != null && (newest == null || date_time > newest))
          newest = date_time;
      }

      return newest;
    }
  }
}
