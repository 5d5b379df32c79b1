namespace Isolines.Algo
{
    /// <summary>
    /// A point of an isobar: where a level crosses a grid edge.
    /// </summary>
    public class IsobarPoint
    {
        /// <summary>
        /// The position; for isobars made by <see cref="Isobar.CreateIsobars"/> X is the fractional row index and Y
        /// the fractional column index. This is the only member that names a WPF type.
        /// </summary>
        public System.Windows.Point Location
        {
            get
            {
                return new System.Windows.Point(Row, Column);
            }
            set
            {
                Row = value.X;
                Column = value.Y;
            }
        }

        /// <summary>
        /// The way the isobar runs through this point.
        /// </summary>
        public IsobarDirection Direction { get; set; }

        /// <summary>
        /// The isobar this point belongs to.
        /// </summary>
        public Isobar Parent { get; set; }

        /// <summary>
        /// The level of the isobar.
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// X of <see cref="Location"/>: the fractional row index.
        /// </summary>
        internal double Row { get; set; }

        /// <summary>
        /// Y of <see cref="Location"/>: the fractional column index.
        /// </summary>
        internal double Column { get; set; }
    }
}
