using System;
using System.Collections.Generic;

using DM;

namespace BL
{
  public partial class DatedBL
  {
    /// <summary>
    /// The newest creation date among the objects; null objects and objects without a date are
    /// skipped, and null is returned when no date is found.
    /// </summary>
    public DateTime? GetNewestDateTime(IEnumerable<IDataCommon> _data_common)
    {
      DateTime? newest = null;
      if (_data_common == null)
        return newest;

      foreach (IDataCommon data_common in _data_common)
      {
        DateTime? date_time = data_common?.CreationDateTime;
        if (date_time != null && (newest == null || date_time > newest))
          newest = date_time;
      }

      return newest;
    }
  }
}
