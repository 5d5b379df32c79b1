/*
 * Turns one slice of a volume cube into a coloured image for a view. The cube gives the size and
 * position of its raw frame; the part of that frame visible in the view is found, and the slice
 * data is fetched, cropped to it, flipped so the frame axes run as the view axes, and bilinearly
 * rescaled to the view rectangle. Each value is then mapped through a palette lookup table over
 * the cube's min/max range, and the bitmap is placed on an image of the requested size. The
 * synchronous and async methods follow the same steps, and any failing step ends in null.
 */
using System;
using System.Linq;
using System.Windows;
using MathNet.Spatial.Euclidean;
using DM;
using BaseMath;
using System.Windows.Media;
using System.Threading.Tasks;
using Usuals;
namespace BL
{
    public static class VolumeCubeExtensionMethods
    {
        /// <summary>
        /// Tolerance for the parallel test between view and frame axes in FlipFrameDataToXY.
        /// </summary>
        private const double _c_parralel_tolerance = 1e-10;

        /// <summary>
        /// Returns null when the cube has no raw frame for the view, no part of the frame is
        /// visible, data is missing, the axes are not aligned, the value range cannot be found or
        /// is flat, or the bitmap cannot be rendered.
        /// </summary>
        public static ImageSource GetPalletedImageSource(this IVolumeCube _cube, CoordinateSystem _3D_to_pixel, double _width, double _height, IColorPallete _color_pallete)
        {
            int result_position_width;
            int result_position_height;
            CoordinateSystem original_frame_position = null;
            // The out values give the raw frame size in pixels and its position; the data fetched
            // below has exactly this size.
            if (_cube.GetRawDataPositionAndSize(_3D_to_pixel, out result_position_width, out result_position_height, out original_frame_position) == false)
            {
                return null;
            }

            var bitmap_support = new BitmapSupport();
            // The visible rectangle is in frame pixel coordinates, since it is used below to crop
            // the frame data by Left, Top, Width and Height.
            var frame_rectangle = bitmap_support.GetVisibleRectOfFrame(original_frame_position, result_position_width, result_position_height, _3D_to_pixel, (int)_width, (int)_height);

            if (frame_rectangle.HasValue == false)
            {
                return null;
            }
            // The view rectangle gives the output pixel size and the place where the bitmap is
            // drawn in the final image.
            var view_rectangle = bitmap_support.MapFrameRectToViewPort(frame_rectangle.Value,  _3D_to_pixel, original_frame_position, result_position_width, result_position_height);
            
            int width = (int)view_rectangle.Width;
            int height = (int)view_rectangle.Height;
            var view_x_axis = _3D_to_pixel.XAxis.Normalize();
            var view_y_axis = _3D_to_pixel.YAxis.Normalize();
            var frame_x_axis = original_frame_position.XAxis.Normalize();
            var frame_y_axis = original_frame_position.YAxis.Normalize();

            // The data is row-major over the full frame, result_position_width by
            // result_position_height, as GetRectangle indexes it.
            double[] original_data = _cube.GetData(_3D_to_pixel, result_position_width, result_position_height);
            if (original_data == null)
            {
                return null;
            }
            original_data = GetRectangle(original_data, result_position_width, result_position_height, frame_rectangle.Value);
            // The sizes are reset to the crop size before flipping and rescaling, because both
            // read rows by these widths; keeping the full-frame sizes would misread the smaller
            // cropped array.
            result_position_width = (int)frame_rectangle.Value.Width;
            result_position_height = (int)frame_rectangle.Value.Height;
            // Null here means the frame axes are not parallel or antiparallel to the view axes, so
            // the slice cannot be shown by flipping alone.
            original_data = FlipFrameDataToXY(frame_x_axis, frame_y_axis, view_x_axis, view_y_axis,
                                                original_data, result_position_width, result_position_height);
            if (original_data == null)
            {
                return null;
            }

            BilinearInterpolation interpolation = new BilinearInterpolation();

            // Resamples from the cropped frame size to the view rectangle size, so data holds
            // width times height values.
            double[] data = interpolation.RescaleGrayscale(original_data, result_position_width, result_position_height, width, height);

            // The value range is computed only when a bound is still missing; if the update fails
            // there is no range to map colours over.
            if (((_cube.MaxValue == null) || (_cube.MinValue == null)) && (_cube.UpdateMinMaxRange() == false))
            {
                return null;
            }

            // A cube whose minimum equals its maximum has no range to spread across the palette,
            // so no image is made.
            if (_cube.MinValue == _cube.MaxValue)
            {
                return null;
            }
            int[] pixel_data = new int[width * height];

            // The lookup table, scale and shift are worked out once and reused for every pixel.
            var table = ColorTools.GetLUT(_color_pallete.ColorPallete);

            double scale;
            double shift;
            ColorTools.GetShiftAndScale(table, _cube.MinValue.Value, _cube.MaxValue.Value, out scale, out shift);

            // Rows run in parallel; row y writes only indices width*y to width*y+width-1 (width 4,
            // row 2 covers 8 to 11), so no two iterations write the same element.
            Parallel.For(0, height, y =>
                {
                    int i = width * y;

                    int max_width = i + width;
                    for (; i < max_width; ++i)
                    {
                        pixel_data[i] = ColorTools.GetColor32(table, _cube.MinValue.Value, _cube.MaxValue.Value, data[i], scale, shift).Value;
                    }
                });

            var bitmap_frozen = bitmap_support.RenderBitmapSource(width, height, pixel_data);

            if (bitmap_frozen != null)
            {
                ErrorCode error;
                // The rendered bitmap is drawn at the view rectangle on an image of the requested
                // size; the error code is not read.
                return bitmap_support.RenderToNewImage((int)_width, (int)_height, bitmap_frozen, view_rectangle, out error);
            }

            return null;
        }

        /// <summary>
        /// Async form of GetPalletedImageSource with the same steps; _try_again is passed on to the
        /// cube's async calls.
        /// </summary>
        public static async Task<ImageSource> GetPalletedImageSourceAsync(this IVolumeCube _cube, CoordinateSystem _3D_to_pixel, double _width, double _height, IColorPallete _color_pallete, bool _try_again)
        {
            var bitmap_support = new BitmapSupport();
            var original_position_size = await _cube.GetRawDataPositionAndSizeAsync<double>(_3D_to_pixel, _try_again);
            if(original_position_size == null)
            {
                return null;
            }

            // Width, Height and CoordinateSystem of the returned attributes stand in for the out
            // values of the synchronous method.
            var frame_rectangle = bitmap_support.GetVisibleRectOfFrame(original_position_size.CoordinateSystem, original_position_size.Width, original_position_size.Height, _3D_to_pixel, (int)_width, (int)_height);

            if (frame_rectangle.HasValue == false)
            {
                return null;
            }
            var view_rectangle = bitmap_support.MapFrameRectToViewPort(frame_rectangle.Value,  _3D_to_pixel, original_position_size.CoordinateSystem, original_position_size.Width, original_position_size.Height);

            int width = (int)view_rectangle.Width;
            int height = (int)view_rectangle.Height;
            var view_x_axis = _3D_to_pixel.XAxis.Normalize();
            var view_y_axis = _3D_to_pixel.YAxis.Normalize();
            var frame_x_axis = original_position_size.CoordinateSystem.XAxis.Normalize();
            var frame_y_axis = original_position_size.CoordinateSystem.YAxis.Normalize();

            double[] original_data = await _cube.GetDataAsync(_3D_to_pixel, original_position_size.Width, original_position_size.Height, _try_again);
            if (original_data == null)
            {
                return null;
            }
            original_data = GetRectangle(original_data, original_position_size.Width, original_position_size.Height, frame_rectangle.Value);
            // The attributes object from the cube has its Width and Height reassigned to the crop
            // size, so the flip and rescale below read rows by the cropped width.
            original_position_size.Width = (int)frame_rectangle.Value.Width;
            original_position_size.Height = (int)frame_rectangle.Value.Height;
            original_data = FlipFrameDataToXY(frame_x_axis, frame_y_axis, view_x_axis, view_y_axis,
                                                original_data, original_position_size.Width, original_position_size.Height);
            if (original_data == null)
            {
                return null;
            }

            BilinearInterpolation interpolation = new BilinearInterpolation();
            
            var data = interpolation.RescaleGrayscale(original_data, original_position_size.Width, original_position_size.Height, width, height);

            // When a bound is missing, the range update runs on a task so the caller is not
            // blocked while it computes.
            if (((_cube.MaxValue == null) || (_cube.MinValue == null)) 
                && (await Task.Factory.StartNew(() => _cube.UpdateMinMaxRange()) == false))
            {
                return null;
            }

            if (_cube.MinValue == _cube.MaxValue)
            {
                return null;
            }
            int[] pixel_data = new int[width * height];

            var table = ColorTools.GetLUT(_color_pallete.ColorPallete);

            double scale;
            double shift;
            ColorTools.GetShiftAndScale(table, _cube.MinValue.Value, _cube.MaxValue.Value, out scale, out shift);

            // Same row split as the synchronous method: each row writes its own slice of
            // pixel_data.
            Parallel.For(0, height, y =>
                {
                    int i = width * y;

                    int max_width = i + width;
                    for(; i < max_width; ++i)
                    {
                        pixel_data[i] = ColorTools.GetColor32(table, _cube.MinValue.Value, _cube.MaxValue.Value, data[i], scale, shift).Value;
                    }
                });

            var bitmap_frozen = bitmap_support.RenderBitmapSource(width, height, pixel_data);

            if (bitmap_frozen != null)
            {
                ErrorCode error;
                return bitmap_support.RenderToNewImage((int)_width, (int)_height, bitmap_frozen, view_rectangle, out error);
            }

            return null;
        }


        /// <summary>
        /// Copies a sub-rectangle out of row-major data. When the rectangle has the full data size,
        /// the input array itself is returned without copying.
        /// </summary>
        private static double[] GetRectangle(double[] _original_data, int _data_width, int _data_height, Rect _rectangle)
        {
            int w = (int)_rectangle.Width;
            int h = (int)_rectangle.Height;

            if (w == _data_width && h == _data_height)
            {
                return _original_data;
            }

            var result_data = new double[w * h];
            int left = (int)_rectangle.Left;
            int top = (int)_rectangle.Top;
            Parallel.For(0, h, y =>
                {
                    int result_start = y * w;
                    // Start of source row: for data width 10, left 2, top 3 and y 1 this is 4*10+2
                    // = 42.
                    int came_from = (top + y) * _data_width + left;
                    for (int i = 0; i < w; ++i)
                    {
                        result_data[result_start + i] = _original_data[came_from + i];
                    }
                });
            return result_data;
        }

        /// <summary>
        /// Returns a new row-major array with columns and/or rows reversed so that the frame axes
        /// point along the base axes, or null when the data is null or the axes are neither
        /// parallel nor antiparallel.
        /// </summary>
        private static double[] FlipFrameDataToXY(UnitVector3D _frame_x_axis, UnitVector3D _frame_y_axis,
                                                  UnitVector3D _base_x_axis, UnitVector3D _base_y_axis,
                                                    double[] _original_data, int _original_width, int _original_height)
        {
            if (_original_data == null)
            {
                return null;
            }

            // check if axes are not parallel
            if ((_base_x_axis.IsParallelTo(_frame_x_axis, _c_parralel_tolerance) == false)
                || (_base_y_axis.IsParallelTo(_frame_y_axis, _c_parralel_tolerance) == false))
            {
                return null;
            }

            // same configuration 1 1
            // reversed configuration -1 -1
            const double determined_direction_tolerance = 1e-6;
            // For unit vectors the dot product is +1 for the same direction and -1 for the
            // opposite one.
            double dotX = _base_x_axis.DotProduct(_frame_x_axis);
            double dotY = _base_y_axis.DotProduct(_frame_y_axis);

            // Both dot products must be ±1 within 1e-6; anything else is refused even if the
            // parallel test passed.
            if ((Math.Abs(Math.Abs(dotX) - 1) > determined_direction_tolerance) || (Math.Abs(Math.Abs(dotY) - 1) > determined_direction_tolerance))
            {
                return null;
            }

            //                                    reversing X                     reversing Y
            bool mustReverseX = dotX < 0;
            bool mustReverseY = dotY < 0;

            // reverse, if X axes are reversed, Y axes are reversed or all the axes are reversed (X and Y)
            var flipped_data = _original_data.ToArray();

            // Reversing the whole array reverses both rows and columns at once: [a b; c d] becomes
            // [d c; b a].
            if (mustReverseX && mustReverseY)
            {
                flipped_data = _original_data.Reverse().ToArray();
            }
            else if (mustReverseX)
            {
                // X only: each row is reversed within its own place, so row [1 2 3] becomes [3 2
                // 1].
                var temp = new double[_original_width];
                for (int i = 0; i < _original_height; ++i)
                {
                    Array.Copy(_original_data, i * _original_width, temp, 0, _original_width);
                    Array.Copy(temp.Reverse().ToArray(), 0, flipped_data, i * _original_width, _original_width);
                }
            }
            else if (mustReverseY)
            {
                // Y only: row i moves to row height-1-i unchanged; with height 3, row 0 goes to
                // row 2.
                var temp = new double[_original_width];
                for (int i = 0; i < _original_height; ++i)
                {
                    Array.Copy(_original_data, i * _original_width, temp, 0, _original_width);
                    Array.Copy(temp, 0, flipped_data, (_original_height - i - 1) * _original_width, _original_width);
                }
            }
            // With neither axis reversed this is an unchanged copy of the input.
            return flipped_data;
        }
    }
}
