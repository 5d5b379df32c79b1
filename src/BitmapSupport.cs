/*
 * WPF helpers that move between a frame's 3D position, normalized frame coordinates, raw frame
 * pixels and viewer pixels, and that turn pixel data into bitmaps. A frame position maps the unit
 * square (0..1 in X and Y) onto the frame in 3D, and a 3D-to-pixel system maps 3D points onto the
 * viewer. The methods find which raw pixels of a frame are visible in the viewer, map such a pixel
 * rectangle back onto the viewer, and render the result.
 */
using DM;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MathNet.Spatial.Euclidean;

namespace BL
{
    public class BitmapSupport
    {
        #region Static fields

        /// <summary>
        /// At 96 DPI, WPF device-independent units equal pixels.
        /// </summary>
        private const int DPI = 96;
        #endregion

        #region Construction

        public BitmapSupport()
        {
        }
        #endregion

        #region Public methods
        public ImageSource RenderToNewImage    (
                                                    int _width,
                                                    int _height,
                                                    BitmapSource _image_to_render,
                                                    Rect _position_to_render,
                                                    out ErrorCode _error
                                                )
        {
            _error = ErrorCode.NONE;

            // A zero size or missing image yields null with GEN_INVALID_INPUT.
            if (_width == 0 || _height == 0 || _image_to_render == null)
            {
                _error = ErrorCode.GEN_INVALID_INPUT;
                return null;
            }

            // create a group of drawings
            DrawingGroup dg = new DrawingGroup();
            // High-quality scaling applies when the image is stretched to fit _position_to_render.
            RenderOptions.SetBitmapScalingMode(dg, BitmapScalingMode.HighQuality);

            // add image to the group of drawings
            dg.Children.Add(new ImageDrawing(_image_to_render, _position_to_render));

            // render all the drawing in "dg" ito the "drawingVisual". 
            // The image is rendered inside the width and height given to it
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                dc.DrawDrawing(dg);
            }

            // render the visual "drawingVisual" to the target bitmap, at 96 DPI so that its
            // device-independent units are the pixels of _position_to_render
            RenderTargetBitmap target = 
                new RenderTargetBitmap(_width, _height, DPI, DPI, PixelFormats.Default);
            target.Render(drawingVisual);
            return target;
        }

        public Rect? GetFrameRectangleInPixels(CoordinateSystem _frame_position, CoordinateSystem _3D_to_pixel,
            out ErrorCode _error)
        {
            _error = ErrorCode.NONE;

            if (_frame_position == null || _3D_to_pixel == null)
            {
                _error = ErrorCode.GEN_INVALID_INPUT;
                return null;
            }

            // Origin, origin plus X axis and origin plus Y axis are three corners of the frame's
            // unit square in 3D.
            Point3D x_3d = _frame_position.Origin + _frame_position.XAxis;
            Point3D y_3d = _frame_position.Origin + _frame_position.YAxis;

            return this.GetRectInPixels(_frame_position.Origin, x_3d, y_3d, _3D_to_pixel);
        }

        public BitmapSource RenderBitmapSource(int iWidth, int iHeight, int[] iPixelData)
        {
            if (iWidth == 0 || iHeight == 0)
            {
                return null;
            }

            // Bgr32 uses one int per pixel, so iPixelData is expected to hold width times height
            // entries.
            WriteableBitmap wb = new WriteableBitmap(iWidth, iHeight, DPI, DPI, PixelFormats.Bgr32, null);
            // The back buffer must be locked while written, and the dirty rectangle marks the
            // whole bitmap for redraw once unlocked.
            wb.Lock();
            Marshal.Copy(iPixelData, 0, wb.BackBuffer, iPixelData.Length);
            wb.AddDirtyRect(new Int32Rect(0, 0, (int)wb.Width, (int)wb.Height));
            wb.Unlock();

            return wb;
        }

        /// <summary>
        /// When we map the viewer to a specific frame, we would like to see all the tissue of the patient not
        /// just the specific location of the viewer.
        /// The viewer location is calculated so that we could get the entire frame in the viewer
        /// </summary>
        /// <param name="_frame_position">frame position</param>
        /// <param name="_width">viewer width</param>
        /// <param name="_height">viewer height</param>
        /// <param name="_3D_to_pixel">3D cordianted to pixel coordinates</param>
        /// <returns></returns>
        public Rect GetViewRectangleInFrameCoordinates(CoordinateSystem _frame_position, int _width,
            int _height, CoordinateSystem _3D_to_pixel)
        {
            // The inverse takes viewer corners (0,0), (width,0) and (0,height) back into 3D, and
            // the frame inverse then expresses them in normalized frame coordinates.
            CoordinateSystem inv2pixels = _3D_to_pixel.Invert();

            Point3D org_2d = inv2pixels.Transform(new Point3D(0, 0, 0));
            Point3D x_2d = inv2pixels.Transform(new Point3D(_width, 0, 0));
            Point3D y_2d = inv2pixels.Transform(new Point3D(0, _height, 0));

            CoordinateSystem frame2origin = _frame_position.Invert();

            Point3D org_frame_3d = frame2origin.Transform(org_2d);
            Point3D x_frame_3d = frame2origin.Transform(x_2d);
            Point3D y_frame_3d = frame2origin.Transform(y_2d);

            // Adding the two edge vectors gives the diagonal, so the rectangle spans from the
            // viewer's top-left corner to its opposite corner; Z is dropped.
            Vector3D vec = (x_frame_3d - org_frame_3d) + (y_frame_3d - org_frame_3d);

            return new Rect(new Point(org_frame_3d.X, org_frame_3d.Y), new Vector(vec.X, vec.Y));
        }

        public Rect? GetVisibleRectOfFrame(CoordinateSystem _original_frame_position, int _original_width,
            int _original_height, CoordinateSystem _3D_to_pixel, int _width, int _height)
        {
            Rect viewarea = this.GetViewRectangleInFrameCoordinates(_original_frame_position, _width, _height, _3D_to_pixel);

            Rect frame_area = new Rect(0, 0, 1, 1);
            // Null when no part of the frame's unit square is in view.
            if (!viewarea.IntersectsWith(frame_area))
            {
                return null;
            }

            viewarea.Intersect(frame_area);

            int frame_offset_x = (int)(viewarea.Left * _original_width);
            int frame_offset_y = (int)(viewarea.Top * _original_height);
            // Starts are truncated, and ends get one extra pixel capped at the frame size.
            // Example: width 512 with view edges 0.25 and 0.5 gives offset 128, end 257 and width
            // 129.
            int frame_end_x = (int)Math.Min(viewarea.Right * _original_width + 1, _original_width);
            int frame_end_y = (int)Math.Min(viewarea.Bottom * _original_height + 1, _original_height);

            return new Rect(frame_offset_x, frame_offset_y, frame_end_x - frame_offset_x, frame_end_y - frame_offset_y);
        }

        public Rect MapFrameRectToViewPort(Rect _frame_rect, CoordinateSystem _3D_to_pixel,
            CoordinateSystem _original_frame_position, int _original_width, int _original_height)
        {
            // Pixel edges are normalized by the raw size; for example, Left 128 of width 512
            // becomes 0.25, the inverse of GetVisibleRectOfFrame.
            double x_offset = _frame_rect.Left / _original_width;
            double y_offset = _frame_rect.Top / _original_height;
            double x_end = _frame_rect.Right / _original_width;
            double y_end = _frame_rect.Bottom / _original_height;

            Point3D origin3d = _original_frame_position.Transform(new Point3D(x_offset, y_offset, 0));
            Point3D x3d = _original_frame_position.Transform(new Point3D(x_end, y_offset, 0));
            Point3D y3d = _original_frame_position.Transform(new Point3D(x_offset, y_end, 0));

            return this.GetRectInPixels(origin3d, x3d, y3d, _3D_to_pixel);
        }

        #endregion

        #region Private methods

        private Rect GetRectInPixels(Point3D _origin_3d, Point3D _x_axis_3d, Point3D _y_axis_3d,
            CoordinateSystem _3D_to_pixel)
        {
            // Each of the three corners is projected to the viewer; the rectangle runs from the
            // projected origin along the sum of both edge vectors, ignoring Z.
            Point3D org_2d = _3D_to_pixel.Transform(_origin_3d);
            Point3D x_2d = _3D_to_pixel.Transform(_x_axis_3d);
            Point3D y_2d = _3D_to_pixel.Transform(_y_axis_3d);

            Vector3D vec = (x_2d - org_2d) + (y_2d - org_2d);

            return new Rect(new Point(org_2d.X, org_2d.Y), new Vector(vec.X, vec.Y));
        }
        #endregion
    }
}
