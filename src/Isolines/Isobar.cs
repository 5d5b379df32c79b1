using System;
using System.Collections.Generic;

namespace Isolines.Algo
{
    /// <summary>
    /// An isobar (iso line): a polyline along which a grid of values crosses one level.
    /// </summary>
    public class Isobar
    {
        /// <summary>
        /// The points in line order. A closed isobar ends with its first point again; an open one starts and ends
        /// on the grid border.
        /// </summary>
        public IsobarPoint[] Points { get; set; }

        /// <summary>
        /// Finds the isobars of <paramref name="_data"/> (indexed [row][column]) for every level, by marching squares.
        /// Each point lies on an edge between two neighbouring samples, placed by linear interpolation; a sample equal
        /// to a level counts as above it, and a saddle cell is resolved by the mean of its four samples.
        /// <paramref name="_hside"/>[r][c] gets the points on the edge from (r, c) to (r, c + 1), and
        /// <paramref name="_vside"/>[r][c] those on the edge from (r, c) to (r + 1, c), for all levels.
        /// Returns null (and null sides) for null data.
        /// </summary>
        public static IEnumerable<Isobar> CreateIsobars(double[][] _data, out IEnumerable<IsobarPoint>[][] _hside, out IEnumerable<IsobarPoint>[][] _vside, IEnumerable<double> _levels)
        {
            _hside = null;
            _vside = null;
            if (_data == null)
            {
                return null;
            }
            int rows = _data.Length;
            int columns = rows > 0 ? _data[0].Length : 0;
            List<IsobarPoint>[][] h_lists = CreateSides(rows, columns - 1);
            List<IsobarPoint>[][] v_lists = CreateSides(rows - 1, columns);
            List<Isobar> isobars = new List<Isobar>();
            if (_levels != null && columns > 0)
            {
                foreach (double level in _levels)
                {
                    AddLevel(_data, rows, columns, level, h_lists, v_lists, isobars);
                }
            }
            _hside = ToSides(h_lists);
            _vside = ToSides(v_lists);
            return isobars;
        }

        /// <summary>
        /// Finds the crossings of one level, chains them and adds the isobars found.
        /// </summary>
        private static void AddLevel(double[][] _data, int _rows, int _columns, double _level, List<IsobarPoint>[][] _h_lists, List<IsobarPoint>[][] _v_lists, List<Isobar> _isobars)
        {
            int h_columns = _columns - 1;
            // Crossing index per edge, -1 where the level does not cross it.
            int[] h_index = new int[Math.Max(_rows * h_columns, 0)];
            int[] v_index = new int[Math.Max((_rows - 1) * _columns, 0)];
            Array.Fill(h_index, -1);
            Array.Fill(v_index, -1);
            List<IsobarPoint> points = new List<IsobarPoint>();
            // The grid edge of each crossing: its kind and the sample it starts at.
            List<bool> on_h_edge = new List<bool>();
            List<int> edge_row = new List<int>();
            List<int> edge_column = new List<int>();

            for (int r = 0; r < _rows; r++)
            {
                for (int c = 0; c < h_columns; c++)
                {
                    double a = _data[r][c];
                    double b = _data[r][c + 1];
                    bool a_above = a >= _level;
                    if (a_above != (b >= _level))
                    {
                        IsobarPoint point = new IsobarPoint
                        {
                            Row = r,
                            Column = c + (_level - a) / (b - a),
                            Direction = a_above ? IsobarDirection.Down : IsobarDirection.Up,
                            Value = _level
                        };
                        h_index[r * h_columns + c] = points.Count;
                        points.Add(point);
                        on_h_edge.Add(true);
                        edge_row.Add(r);
                        edge_column.Add(c);
                        AddToSide(_h_lists, r, c, point);
                    }
                }
            }
            for (int r = 0; r < _rows - 1; r++)
            {
                for (int c = 0; c < _columns; c++)
                {
                    double a = _data[r][c];
                    double b = _data[r + 1][c];
                    bool b_above = b >= _level;
                    if ((a >= _level) != b_above)
                    {
                        IsobarPoint point = new IsobarPoint
                        {
                            Row = r + (_level - a) / (b - a),
                            Column = c,
                            Direction = b_above ? IsobarDirection.Right : IsobarDirection.Left,
                            Value = _level
                        };
                        v_index[r * _columns + c] = points.Count;
                        points.Add(point);
                        on_h_edge.Add(false);
                        edge_row.Add(r);
                        edge_column.Add(c);
                        AddToSide(_v_lists, r, c, point);
                    }
                }
            }
            if (points.Count == 0)
            {
                return;
            }

            Grid grid = new Grid
            {
                Data = _data,
                Rows = _rows,
                Columns = _columns,
                Level = _level,
                HIndex = h_index,
                VIndex = v_index,
                Points = points,
                OnHEdge = on_h_edge,
                EdgeRow = edge_row,
                EdgeColumn = edge_column
            };
            bool[] visited = new bool[points.Count];
            // Open isobars first: they start where the line comes in from outside the grid.
            for (int i = 0; i < points.Count; i++)
            {
                if (!visited[i] && !grid.CellBehind(i, out _, out _))
                {
                    Trace(grid, i, visited, _isobars);
                }
            }
            // Every crossing left over lies on a closed isobar.
            for (int i = 0; i < points.Count; i++)
            {
                if (!visited[i])
                {
                    Trace(grid, i, visited, _isobars);
                }
            }
        }

        /// <summary>
        /// Follows the isobar from crossing <paramref name="_start"/> until it leaves the grid or comes back.
        /// </summary>
        private static void Trace(Grid _grid, int _start, bool[] _visited, List<Isobar> _isobars)
        {
            List<IsobarPoint> line = new List<IsobarPoint>();
            int current = _start;
            while (true)
            {
                _visited[current] = true;
                line.Add(_grid.Points[current]);
                int row, column;
                if (!_grid.CellAhead(current, out row, out column))
                {
                    break;
                }
                int next = _grid.Exit(row, column, current);
                if (next == _start)
                {
                    line.Add(_grid.Points[_start]);
                    break;
                }
                if (next < 0 || _visited[next])
                {
                    break;
                }
                current = next;
            }
            // A line of one point only comes from a grid one sample wide: there is no cell to draw it through.
            if (line.Count < 2)
            {
                return;
            }
            Isobar isobar = new Isobar();
            foreach (IsobarPoint point in line)
            {
                point.Parent = isobar;
            }
            isobar.Points = line.ToArray();
            _isobars.Add(isobar);
        }

        private static List<IsobarPoint>[][] CreateSides(int _rows, int _columns)
        {
            List<IsobarPoint>[][] sides = new List<IsobarPoint>[Math.Max(_rows, 0)][];
            for (int r = 0; r < sides.Length; r++)
            {
                sides[r] = new List<IsobarPoint>[Math.Max(_columns, 0)];
            }
            return sides;
        }

        private static void AddToSide(List<IsobarPoint>[][] _sides, int _row, int _column, IsobarPoint _point)
        {
            if (_sides[_row][_column] == null)
            {
                _sides[_row][_column] = new List<IsobarPoint>();
            }
            _sides[_row][_column].Add(_point);
        }

        private static IEnumerable<IsobarPoint>[][] ToSides(List<IsobarPoint>[][] _lists)
        {
            IEnumerable<IsobarPoint>[][] sides = new IEnumerable<IsobarPoint>[_lists.Length][];
            for (int r = 0; r < _lists.Length; r++)
            {
                sides[r] = new IEnumerable<IsobarPoint>[_lists[r].Length];
                for (int c = 0; c < _lists[r].Length; c++)
                {
                    sides[r][c] = _lists[r][c] == null ? Array.Empty<IsobarPoint>() : _lists[r][c].ToArray();
                }
            }
            return sides;
        }

        /// <summary>
        /// The crossings of one level and the way they link up through the grid cells. Cell (r, c) has the samples
        /// (r, c), (r, c + 1), (r + 1, c) and (r + 1, c + 1) as corners.
        /// </summary>
        private class Grid
        {
            public double[][] Data;
            public int Rows;
            public int Columns;
            public double Level;
            public int[] HIndex;
            public int[] VIndex;
            public List<IsobarPoint> Points;
            public List<bool> OnHEdge;
            public List<int> EdgeRow;
            public List<int> EdgeColumn;

            /// <summary>
            /// The cell the isobar enters through crossing <paramref name="_index"/>; false at the grid border.
            /// </summary>
            public bool CellAhead(int _index, out int _row, out int _column)
            {
                return Cell(_index, Points[_index].Direction, out _row, out _column);
            }

            /// <summary>
            /// The cell the isobar comes from through crossing <paramref name="_index"/>; false at the grid border.
            /// </summary>
            public bool CellBehind(int _index, out int _row, out int _column)
            {
                IsobarDirection direction = Points[_index].Direction;
                IsobarDirection back = direction == IsobarDirection.Up ? IsobarDirection.Down
                    : direction == IsobarDirection.Down ? IsobarDirection.Up
                    : direction == IsobarDirection.Left ? IsobarDirection.Right
                    : IsobarDirection.Left;
                return Cell(_index, back, out _row, out _column);
            }

            /// <summary>
            /// The crossing through which the isobar that came in through <paramref name="_entry"/> leaves cell
            /// (<paramref name="_row"/>, <paramref name="_column"/>), or -1.
            /// </summary>
            public int Exit(int _row, int _column, int _entry)
            {
                int top = HIndex[_row * (Columns - 1) + _column];
                int bottom = HIndex[(_row + 1) * (Columns - 1) + _column];
                int left = VIndex[_row * Columns + _column];
                int right = VIndex[_row * Columns + _column + 1];
                bool top_out = top >= 0 && Points[top].Direction == IsobarDirection.Up;
                bool bottom_out = bottom >= 0 && Points[bottom].Direction == IsobarDirection.Down;
                bool left_out = left >= 0 && Points[left].Direction == IsobarDirection.Left;
                bool right_out = right >= 0 && Points[right].Direction == IsobarDirection.Right;
                int out_count = (top_out ? 1 : 0) + (bottom_out ? 1 : 0) + (left_out ? 1 : 0) + (right_out ? 1 : 0);
                if (out_count == 1)
                {
                    return top_out ? top : bottom_out ? bottom : left_out ? left : right_out ? right : -1;
                }
                if (out_count != 2)
                {
                    return -1;
                }
                // Saddle: the mean of the corners decides whether the two samples above the level are joined
                // through the cell centre or cut off one by one.
                double centre = (Data[_row][_column] + Data[_row][_column + 1] + Data[_row + 1][_column] + Data[_row + 1][_column + 1]) / 4.0;
                bool centre_above = centre >= Level;
                if (Data[_row][_column] >= Level)
                {
                    // Top-left and bottom-right above: the line comes in through the top and bottom edges.
                    if (_entry == top)
                    {
                        return centre_above ? right : left;
                    }
                    return centre_above ? left : right;
                }
                // Top-right and bottom-left above: the line comes in through the left and right edges.
                if (_entry == left)
                {
                    return centre_above ? top : bottom;
                }
                return centre_above ? bottom : top;
            }

            private bool Cell(int _index, IsobarDirection _direction, out int _row, out int _column)
            {
                _row = EdgeRow[_index];
                _column = EdgeColumn[_index];
                if (OnHEdge[_index])
                {
                    // An edge along row r lies between cells (r - 1, c) and (r, c).
                    if (_direction == IsobarDirection.Up)
                    {
                        _row--;
                    }
                }
                else
                {
                    // An edge between rows r and r + 1 at column c lies between cells (r, c - 1) and (r, c).
                    if (_direction == IsobarDirection.Left)
                    {
                        _column--;
                    }
                }
                return _row >= 0 && _row < Rows - 1 && _column >= 0 && _column < Columns - 1;
            }
        }
    }
}
