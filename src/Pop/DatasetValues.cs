using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dicom;
using MathNet.Spatial.Euclidean;

namespace Pop
{
    /// <summary>
    /// Reads optional values from a data set (a DICOM file's or the stored XML): null (or empty) where the value is absent or unreadable.
    /// </summary>
    internal static class DatasetValues
    {
        /// <summary>
        /// The whole text value, trimmed; null when absent or empty.
        /// </summary>
        public static string GetText(this IDatasetSource _dataset, DicomTag _tag)
        {
            if (!_dataset.TryGetString(_tag, out string value))
            {
                return null;
            }
            value = value.Trim(' ', '\0');
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// One value of a multi-valued text, trimmed; null when absent.
        /// </summary>
        public static string GetText(this IDatasetSource _dataset, DicomTag _tag, int _index)
        {
            string[] values = _dataset.GetText(_tag)?.Split('\\');
            if (values == null || _index >= values.Length)
            {
                return null;
            }
            string value = values[_index].Trim();
            return value.Length == 0 ? null : value;
        }

        public static int? GetInt(this IDatasetSource _dataset, DicomTag _tag)
        {
            if (_dataset.TryGetInts(_tag, out int[] values) && values.Length > 0)
            {
                return values[0];
            }
            return null;
        }

        public static double? GetDouble(this IDatasetSource _dataset, DicomTag _tag)
        {
            double[] values = _dataset.GetDoubles(_tag);
            return values.Length > 0 ? values[0] : (double?)null;
        }

        /// <summary>
        /// The values as doubles; empty when absent.
        /// </summary>
        public static double[] GetDoubles(this IDatasetSource _dataset, DicomTag _tag)
        {
            if (_dataset.TryGetDoubles(_tag, out double[] values) && values != null)
            {
                return values;
            }
            return new double[0];
        }

        /// <summary>
        /// The items of a sequence; empty when absent.
        /// </summary>
        public static IEnumerable<IDatasetSource> GetItems(this IDatasetSource _dataset, DicomTag _tag)
        {
            if (_dataset.TryGetItems(_tag, out IEnumerable<IDatasetSource> items))
            {
                return items;
            }
            return new IDatasetSource[0];
        }

        /// <summary>
        /// A point from three values, null when there are fewer.
        /// </summary>
        public static Point3D? GetPoint(this IDatasetSource _dataset, DicomTag _tag)
        {
            double[] values = _dataset.GetDoubles(_tag);
            if (values.Length < 3)
            {
                return null;
            }
            return new Point3D(values[0], values[1], values[2]);
        }

        /// <summary>
        /// Image Orientation (Patient): the row direction (values 0-2) and the column direction (values 3-5).
        /// </summary>
        public static bool GetOrientation(this IDatasetSource _dataset, out UnitVector3D _row, out UnitVector3D _column)
        {
            double[] values = _dataset.GetDoubles(DicomTag.ImageOrientationPatient);
            _row = default(UnitVector3D);
            _column = default(UnitVector3D);
            if (values.Length < 6)
            {
                return false;
            }
            _row = new Vector3D(values[0], values[1], values[2]).Normalize();
            _column = new Vector3D(values[3], values[4], values[5]).Normalize();
            return true;
        }

        /// <summary>
        /// A date (DA) and an optional time (TM) joined; null when the date is absent or unreadable.
        /// </summary>
        public static DateTime? GetDateTime(this IDatasetSource _dataset, DicomTag _date_tag, DicomTag _time_tag)
        {
            string date = _dataset.GetText(_date_tag)?.Replace(".", string.Empty);
            if (date == null || !DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
            {
                return null;
            }
            string time = _time_tag == null ? null : _dataset.GetText(_time_tag)?.Replace(":", string.Empty);
            if (time == null)
            {
                return result;
            }
            string whole = time.Split('.')[0];
            int hours = Part(whole, 0);
            int minutes = Part(whole, 2);
            int seconds = Part(whole, 4);
            double fraction = 0;
            int dot = time.IndexOf('.');
            if (dot >= 0)
            {
                double.TryParse("0" + time.Substring(dot), NumberStyles.Float, CultureInfo.InvariantCulture, out fraction);
            }
            if (hours > 23 || minutes > 59 || seconds > 60)
            {
                return result;
            }
            return result.AddHours(hours).AddMinutes(minutes).AddSeconds(seconds + fraction);
        }

        /// <summary>
        /// An enum value named like the text (e.g. "BEAM"), or the default.
        /// </summary>
        public static T GetEnum<T>(this IDatasetSource _dataset, DicomTag _tag, T _default) where T : struct
        {
            string text = _dataset.GetText(_tag);
            if (text != null && Enum.TryParse(text, false, out T value) && Enum.IsDefined(typeof(T), value))
            {
                return value;
            }
            return _default;
        }

        private static int Part(string _time, int _start)
        {
            if (_time.Length < _start + 2)
            {
                return 0;
            }
            int.TryParse(_time.Substring(_start, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int value);
            return value;
        }
    }
}
