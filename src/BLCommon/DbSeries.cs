using System;
using DataModelAbstraction;

namespace BLCommon
{
    /// <summary>
    /// Row of table Series: a series.
    /// Each scalar property is the column of the same name.
    /// </summary>
    public class DbSeries : ISeriesDMA
    {
        public long ID { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public DateTime? SeriesDateTime { get; set; }
        public string SeriesInstanceUID { get; set; }
        public long? SeriesNumber { get; set; }
    }
}
