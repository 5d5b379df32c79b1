/*
 * Ranks modality names against a fixed table to order them, and finds the newest timestamp for a
 * series or a structure set. A series takes the newest date of its objects. A structure set takes
 * the later of its own creation time and the newest date among its referenced contour images.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DM;

namespace BL
{
  internal class ModalityNameComparer : IComparer<string>
  {
    /// <summary>
    /// Both names are turned into ranks and the ranks are compared. Null ranks -1, so it sorts
    /// first; unlisted names rank 700. Example: "RTPLAN" against "CT" gives 2 against 700, so the
    /// result is -1.
    /// </summary>
    public int Compare(string _first_modality, string _second_modality)
    {
      int first_modality_id = GetModalityNameID(_first_modality);
      int second_modality_id = GetModalityNameID(_second_modality);

      if (first_modality_id < second_modality_id)
        return -1;
      if (first_modality_id > second_modality_id)
        return 1;
      return 0;
    }

    private int GetModalityNameID(string _modality_name)
    {
      if (_modality_name == null)
        return -1;

      int modality_name_id;
      if (this.mModalityCodes.TryGetValue(_modality_name, out modality_name_id))
      {
        return modality_name_id;
      }

      // All unlisted names share this rank, so they compare equal to one another.
      return 700;
    }

    /// <summary>
    /// Lookups use the default string comparer, so "rtdose" does not match and ranks 700.
    /// </summary>
    private Dictionary<string, int> mModalityCodes = new Dictionary<string, int> {
                                                                          { "RTDOSE", 0 },
                                                                          { "RTIMAGE", 1 },
                                                                          { "RTPLAN", 2 },
                                                                          { "RTSTRUCT", 3 },
                                                                         };
  }

  public partial class DatedBL : IDatedBL
  {
    public DateTime? GetNewestDateTime(DM.ISeries _series)
    {
      return _series == null ? null : this.GetNewestDateTime(_series.Objects);
    }

    public DateTime? GetNewestDateTime(DM.IStructureSet _structure_set)
    {
      if (_structure_set == null)
        return null;

      // Only the second element of each referenced contour tuple is dated.
      var contour_images = from x in _structure_set.ReferencedContourImages
                           select x.Item2;
      var contour_image_dating = this.GetNewestDateTime(contour_images);

      // With no contour date, the creation time is returned, even if it is null. Otherwise the
      // creation time wins only when it is strictly later than the newest contour date.
      if (contour_image_dating != null)
      {
        if (_structure_set.CreationDateTime != null && contour_image_dating < _structure_set.CreationDateTime)
          return (_structure_set.CreationDateTime);
      }
      else
      {
        return _structure_set.CreationDateTime;
      }

      return contour_image_dating;
    }
  }
}
