/*
 * Holds a stack of 2D frames, each keyed by the coordinate system that maps its normalized frame
 * coordinates (0 to 1 on X and Y) into 3D, and answers image, raw data and point-value queries
 * from that stack. A query with a 3D-to-pixel mapping turns the mapping into a plane and finds the
 * nearest frame plane within Tolerance. It then maps that frame position to a frame ID and fetches
 * the frame's data from the data provider before rendering or rescaling it. Point queries map the
 * point into one frame, or into the two frames around it, and interpolate bilinearly inside each
 * frame. The frame planes live in a sorted table that is built lazily from the frame map and
 * dropped whenever a frame is added, and the table's first and last entries bound the cube's
 * depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

using DM;
using BLCommon;
using Usuals;
using BaseMath;

using MathNet.Spatial.Euclidean;

using Log;

namespace BL
{
    /////////////////////////////////////////////////////////////////////////
    public class VolumeCube : BaseVolumeCube
    {
        /////////////////////////////////////////////////////////////////////////
        public VolumeCube(IDataProvider _data_provider)
        {
            // Tolerance is passed to the nearest-plane search and is the depth margin used by
            // IsInVolume. BoundaryTolerance only widens the depth range the lookups accept, so a
            // view slightly past the first or last frame still finds it. Both are getter-only, so
            // they cannot change after construction.
            DataProvider = _data_provider;
            Tolerance = 3.0;
            BoundaryTolerance = 0.1;
        }

        /////////////////////////////////////////////////////////////////////////
        override public IFrameOfReference FOR
        {
            get;
            set;
        }

        /////////////////////////////////////////////////////////////////////////
        override public void AddFrame(CoordinateSystem _position, IRawFrameID _frameID)
        {
            // Setting a position that is already present replaces the frame stored there. The
            // plane table is rebuilt on its next use, so that it holds the new frame.
            mFrames[_position] = _frameID;
            mCoordinateSystems = null;
        }

        /////////////////////////////////////////////////////////////////////////
        override public IEnumerable<CoordinateSystem> OriginalPositions()
        {
            // Yields the positions in the map's own order, not the depth order of the plane table.
            // The enumeration is lazy, so adding a new position while it is being consumed makes
            // the dictionary enumerator throw.
            foreach (KeyValuePair<CoordinateSystem, IRawFrameID> entry in mFrames)
                yield return entry.Key;
        }

        /////////////////////////////////////////////////////////////////////////
        override public System.Windows.Media.ImageSource GetImageSource(CoordinateSystem _3D_to_pixel, double _width, double _height, IColorPallete _color_pallete)
        {
            // Palette rendering is handed to GetPalletedImageSource. Unlike the window width and
            // center overload, this overload reports no error code.
            return this.GetPalletedImageSource(_3D_to_pixel, _width, _height, _color_pallete);
        }

        /////////////////////////////////////////////////////////////////////////
        override public ImageSourceInfo GetImageSource(CoordinateSystem _3D_to_pixel, double _width, double _height, double WindowWidth, double WindowCenter)
        {
            // The frame lookup or fetch may fail and leave FrameData null, and its error code is
            // then returned with a null image. When data exists, the conversion writes its own
            // code into the same field, so the returned code belongs to the last step reached.
            FrameDataInfo frame_data_info = GetFrameData(_3D_to_pixel);
            System.Windows.Media.ImageSource image_source = null;
            if (frame_data_info.FrameData != null)
                image_source = ConvertFrameDataToImageSource(frame_data_info.FrameData, _3D_to_pixel, _width, _height, WindowWidth, WindowCenter, frame_data_info.FramePosition, out frame_data_info.ErrorCode);
            return new ImageSourceInfo { ErrorCode = frame_data_info.ErrorCode, ImageSource = image_source };
        }

        /////////////////////////////////////////////////////////////////////////
        override public async Task<ImageSourceInfo> GetImageSourceAsync(CoordinateSystem _3D_to_pixel, double _width, double _height, double WindowWidth, double WindowCenter, bool _try_again)
        {
            // Same flow as the synchronous overload, but the frame data is awaited from the
            // provider; _try_again is passed through unchanged.
            FrameDataInfo frame_data_info = await GetFrameDataAsync(_3D_to_pixel, _try_again);
            System.Windows.Media.ImageSource image_source = null;
            if (frame_data_info.FrameData != null)
                image_source = ConvertFrameDataToImageSource(frame_data_info.FrameData, _3D_to_pixel, _width, _height, WindowWidth, WindowCenter, frame_data_info.FramePosition, out frame_data_info.ErrorCode);
            return new ImageSourceInfo { ErrorCode = frame_data_info.ErrorCode, ImageSource = image_source };
        }

        /////////////////////////////////////////////////////////////////////////
        override public double? GetValue(Point3D _pt3)
        {
            // Takes the single nearest frame, with no blending between frames. A point with no
            // frame plane found, or outside the depth range widened by BoundaryTolerance, gives
            // null.
            CoordinateSystem cs = GetClosestFrame(_pt3);
            if (cs == null)
                return null;
            IRawFrameID frameID;
            if (!mFrames.TryGetValue(cs, out frameID))
                return null;
            // The frame position maps normalized frame coordinates into 3D, so its inverse brings
            // the point into the frame, where X and Y from 0 to 1 cover the image; the sampler
            // ignores the remaining Z.
            Point3D pt = cs.Invert().Transform(_pt3);
            return GetValue(pt, frameID);
        }
        /////////////////////////////////////////////////////////////////////////
        override public double? GetValue3Linear(Point3D _pt3)
        {
            double position;
            CoordinateSystem cs1, cs2;
            // cs1 and cs2 are the frames on either side of the point along the stack, and position
            // is the weight of cs1. For example, signed distances of 2 to cs1 and -1 to cs2 give
            // position 1/3, so the nearer frame cs2 contributes 2/3 of the result.
            GetOutlyingFrames(_pt3, out cs1, out cs2, out position);
            if (cs1 == null || cs2 == null)
                return null;
            IRawFrameID frameID1, frameID2;
            if (!mFrames.TryGetValue(cs1, out frameID1))
                return null;
            if (!mFrames.TryGetValue(cs2, out frameID2))
                return null;
            Point3D pt1 = cs1.Invert().Transform(_pt3);
            Point3D pt2 = cs2.Invert().Transform(_pt3);
            // Both frames are sampled bilinearly at the same 3D point. If either sample falls off
            // its frame, or its data cannot be fetched, the whole result is null.
            double? value1 = GetValue(pt1, frameID1);
            double? value2 = GetValue(pt2, frameID2);
            if(value1.HasValue && value2.HasValue)
            {
                // With a single frame both sides are that frame, and the weights (1 and 0, or -1
                // and 2) still add up to its value.
                double? weighted_value1 = value1 * position;
                double? weighted_value2 = value2 * (1.0 - position);
                if(weighted_value1 == null || weighted_value2 == null)
                    return null;
                return weighted_value1 + weighted_value2;
            }
            return null;
        }

        /////////////////////////////////////////////////////////////////////////
        override public bool IsInVolume(Point3D _p3D)
        {
            // Uses the wider Tolerance and also the in-plane bounds check, unlike the lookups,
            // which use only the depth check with BoundaryTolerance. A cube without frames holds
            // no point.
            return CoordinateSystems.Any() && IsPointInCube(_p3D, Tolerance, false);
        }

        /////////////////////////////////////////////////////////////////////////
        override public double[] GetData(CoordinateSystem _3D_to_pixel, int _width, int _height)
        {
            // return null if dicom frame not found
            FrameDataInfo frame_data_info = GetFrameData(_3D_to_pixel);
            // On failure the data and position come back null, and the error code says which step
            // failed: the plane search, the ID lookup or the provider fetch.
            IRawFrameData frameData = frame_data_info.FrameData;
            CoordinateSystem cs = frame_data_info.FramePosition;
            if (frameData == null || cs == null)
            {
                LogManager.GetLogger().Error(frame_data_info.ErrorCode.ToString());
                return null;
            }

            // Read raw data from the 2D frame.
            int[] nData = new int[_width * _height];
            // The buffer is sized from the requested width and height, not from the frame's own
            // size, which GetRawDataPositionAndSize reports. If the frame returns false, the
            // result is null without a log entry.
            if (!frameData.GetRawData(_width, _height, nData))
                return null;

            // Correct raw data by slope and intercept,
            double[] dData = new double[_width * _height];
            // Each index is written by exactly one iteration, so the parallel loop needs no
            // locking. For example, a raw value of 1000 with slope 1 and intercept -1024 becomes
            // -24.
            Parallel.For(0, _width * _height, i =>
            {
                dData[i] = (double)nData[i] * frameData.RescaleSlope + frameData.RescaleIntercept;
            });
            return dData;
        }

        /////////////////////////////////////////////////////////////////////////
        override public async Task<double[]> GetDataAsync(CoordinateSystem _3D_to_pixel, int _width, int _height, bool _try_again)
        {
            // return null if dicom frame not found
            FrameDataInfo frame_data_info = await GetFrameDataAsync(_3D_to_pixel, _try_again);
            // Same as GetData, except that the frame is awaited from the provider with _try_again
            // passed through.
            IRawFrameData frameData = frame_data_info.FrameData;
            CoordinateSystem cs = frame_data_info.FramePosition;
            if (frameData == null || cs == null)
            {
                LogManager.GetLogger().Error(frame_data_info.ErrorCode.ToString());
                return null;
            }

            // Read raw data from the 2D frame.
            int[] nData = new int[_width * _height];
            if (!frameData.GetRawData(_width, _height, nData))
                return null;

            // Correct raw data by slope and intercept,
            double[] dData = new double[_width * _height];
            Parallel.For(0, _width * _height, i =>
            {
                dData[i] = (double)nData[i] * frameData.RescaleSlope + frameData.RescaleIntercept;
            });
            return dData;
        }

        /////////////////////////////////////////////////////////////////////////
        override public bool GetRawDataPositionAndSize(CoordinateSystem _3D_to_pixel, out int _width, out int _height, out CoordinateSystem _original_frame_position)
        {
            // The outputs are cleared first, so a caller still gets zero sizes and a null position
            // when the method returns false.
            _width = 0;
            _height = 0;
            _original_frame_position = null;

            FrameDataInfo frame_data_info = GetFrameData(_3D_to_pixel);

            // Read raw data from the 2D frame.
            IRawFrameData frameData = frame_data_info.FrameData;
            if (frameData == null)
            {
                LogManager.GetLogger().Error(frame_data_info.ErrorCode.ToString());
                return false;
            }
            _original_frame_position = frame_data_info.FramePosition;
            // Width and height are the frame's own pixel size, independent of the view mapping
            // passed in, and the position is the stored frame position, not _3D_to_pixel.
            _width = frameData.Width;
            _height = frameData.Height;
            return true;
        }
        /////////////////////////////////////////////////////////////////////////
        async override public Task<RawDataAttributes<T>> GetRawDataPositionAndSizeAsync<T>(CoordinateSystem _3D_to_pixel, bool _try_again)
        {
            // Returns null rather than false on failure. T appears only in the result type, and
            // the filled values match the synchronous form.
            FrameDataInfo frame_data_info = await GetFrameDataAsync(_3D_to_pixel, _try_again);

            // Read raw data from the 2D frame.
            IRawFrameData frameData = frame_data_info.FrameData;
            if (frameData == null)
            {
                LogManager.GetLogger().Error(frame_data_info.ErrorCode.ToString());
                return null;
            }

            return new RawDataAttributes<T>
            {
                CoordinateSystem = frame_data_info.FramePosition,
                Width = frameData.Width,
                Height = frameData.Height
            };
        }

        /////////////////////////////////////////////////////////////////////////
        override public double? GetDistanceToClosestFrame(CoordinateSystem _3D_to_pixel)
        {
            // Null is returned, and the error logged, when no frame plane is found within the
            // tolerances.
            double? distance = null;
            ErrorCode error;
            CoordinateSystem cs = GetClosestFrame(_3D_to_pixel, out error);
            if (cs != null)
            {
                // cs is a frame position, so GetPlane(cs.Invert()) inverts twice and takes the
                // plane through cs's own origin with its Z axis as normal, the same plane the
                // table holds for it. The distance is measured from the view's origin in 3D, taken
                // from the inverse of _3D_to_pixel.
                Plane plane = GetPlane(cs.Invert());
                distance = plane.AbsoluteDistanceTo(_3D_to_pixel.Invert().Origin);
            }
            else
                LogManager.GetLogger().Error(error.ToString());

            return distance;
        }

        /////////////////////////////////////////////////////////////////////////
        private System.Windows.Media.ImageSource ConvertFrameDataToImageSource(IRawFrameData _frameData, CoordinateSystem _3D_to_pixel, double _width, double _height, double _windowWidth, double _windowCenter, CoordinateSystem _framePosition, out ErrorCode _error)
        {
            // Each step reports through _error, so a failed step returns null with the code that
            // step set, and the caller sees where rendering stopped.
            if (_frameData == null)
            {
                _error = ErrorCode.NoData;
                return null;
            }

            BitmapSource bitmapSource = null;
            // The window center and width turn the frame's values into a bitmap before it is
            // placed in the view.
            if (!_frameData.GetBitmapData(_windowCenter, _windowWidth, out bitmapSource, out _error) || bitmapSource == null)
                return null;

            //limits
            BitmapSupport bitmapSupport = new BitmapSupport();
            // The rectangle is where the frame lands in the target pixels under _3D_to_pixel. The
            // bitmap is then drawn into it on a new image of the requested size, with width and
            // height truncated to whole pixels.
            Rect? rect = bitmapSupport.GetFrameRectangleInPixels(_framePosition, _3D_to_pixel, out _error);
            if (rect == null || bitmapSource == null)
                return null;

            return bitmapSupport.RenderToNewImage((int)_width, (int)_height, bitmapSource, rect.Value, out _error);
        }

        /////////////////////////////////////////////////////////////////////////
        private Plane GetPlane(CoordinateSystem _3D_to_pixel)
        {
            // The plane passes through the origin of the pixel-to-3D mapping and uses its
            // normalized Z axis as normal. Callers pass a 3D-to-pixel mapping, so a frame position
            // is inverted before the call.
            CoordinateSystem pixel_to_3D = _3D_to_pixel.Invert();
            return new Plane(pixel_to_3D.Origin, pixel_to_3D.ZAxis.Normalize());
        }

        /////////////////////////////////
        internal CoordinateSystem GetClosestFrame(Plane _plane, out ErrorCode _error)
        {
            // Returning here on an empty table also keeps IsPlaneInCube from reading MinPlane and
            // MaxPlane, which take the table's last and first entries.
            if (!CoordinateSystems.Any())
            {
                _error = ErrorCode.CoordinateSystemNotFound;
                return null;
            }
            CoordinateSystem cs = null;
            // The nearest frame plane is searched within Tolerance, and the view plane must also
            // lie in the depth range widened by BoundaryTolerance, so a plane near the stack but
            // past either end is refused. The found plane is then looked up in the table to get
            // its frame position.
            Plane? closest_plane = _plane.GetClosestPlane(CoordinateSystems.Keys, Tolerance);
            if (closest_plane != null && IsPlaneInCube(_plane, BoundaryTolerance))
                CoordinateSystems.TryGetValue(closest_plane.Value, out cs);
            if (cs == null)
                _error = ErrorCode.CoordinateSystemNotFound;
            else
                _error = ErrorCode.None;
            return cs;
        }

        /////////////////////////////////
        internal CoordinateSystem GetClosestFrame(Point3D _pt3)
        {
            // A null result means either that no plane was found within Tolerance or that the
            // point's depth lies outside the stack widened by BoundaryTolerance. Only depth is
            // checked here, not the in-plane bounds.
            CoordinateSystem cs = null;
            Plane? closest_plane = _pt3.GetClosestPlane(CoordinateSystems.Keys, Tolerance);
            if (closest_plane != null && IsPointInCube(_pt3, BoundaryTolerance))
                CoordinateSystems.TryGetValue(closest_plane.Value, out cs);
            return cs;
        }

        /////////////////////////////////
        internal bool GetOutlyingFrames(Point3D _pt3, out CoordinateSystem _cs1, out CoordinateSystem _cs2, out double _position)
        {
            _cs1 = null;
            _cs2 = null;
            _position = -1;

            // Returns false, with both frames null, when there are no frames or the point lies
            // outside the depth range widened by BoundaryTolerance.
            if (!mFrames.Any())
                return false;

            if (!IsPointInCube(_pt3, BoundaryTolerance))
                return false;

            // The walk starts from the first plane of the table, with d1 its signed distance to
            // the point.
            var entry = CoordinateSystems.First();
            Plane minPlane, maxPlane;
            minPlane = maxPlane = entry.Key;
            double d1 = minPlane.SignedDistanceTo(_pt3);
            double position = -1;

            // Point lies within the boundary tolerance only: use the nearest border frame
            if (BoundaryTolerance != 0 && !IsPointInCube(_pt3, 0))
            {
                // In the band the point lies past the first or last frame. The nearer of the two
                // by absolute distance is used as both frames with position 1, which puts all the
                // weight on it.
                entry = CoordinateSystems.Last();
                double d_last = entry.Key.SignedDistanceTo(_pt3);
                if (Math.Abs(d1) < Math.Abs(d_last))
                {
                    entry = CoordinateSystems.First();
                    _cs1 = entry.Value;
                    entry = CoordinateSystems.First();
                    _cs2 = entry.Value;
                    _position = 1;
                }
                else
                {
                    entry = CoordinateSystems.Last();
                    _cs1 = entry.Value;
                    entry = CoordinateSystems.Last();
                    _cs2 = entry.Value;
                    _position = 1;
                }
                return true;
            }

            // Walks neighboring planes in table order and computes the weight of the earlier plane
            // of each pair. The first pair with a weight from 0 to 1 has the point between its
            // planes or on one of them. The first entry equals the start plane and is skipped. For
            // example, distances 3 and 1 give 1/(1-3) = -0.5, which means both planes are on one
            // side, so the walk moves on.
            foreach (var entry2 in CoordinateSystems)
            {
                maxPlane = entry2.Key;
                if (minPlane == maxPlane)
                    continue;
                double d2 = maxPlane.SignedDistanceTo(_pt3);

                // A distance of 0 to the later plane gives 0, and a distance of 0 to the earlier
                // plane gives 1, so a point lying on a frame takes that frame's value alone.
                position = NormalizedPosition(d1, d2);
                if (position >= 0 && position <= 1)
                    break;
                d1 = d2;
                minPlane = maxPlane;
            }
            // With a single frame the loop only skips the start plane, so both outputs are that
            // frame and the weight stays -1.
            CoordinateSystems.TryGetValue(minPlane, out _cs1);
            CoordinateSystems.TryGetValue(maxPlane, out _cs2);
            _position = position;
            return true;
        }
        /////////////////////////////////
        private double NormalizedPosition(double _d1, double _d2)
        {
            // Equal distances would divide by zero. Infinity lies outside 0 to 1, so the walk
            // treats such a pair as not bracketing the point.
            if (_d2 - _d1 == 0)
                return double.PositiveInfinity;
            return _d2 / (_d2 - _d1);
        }

        /////////////////////////////////
        private bool IsPlaneInCube(Plane _plane, double _tollerance=0)
        {
            // Only the D values are compared, not the normals. IsPointInCube builds its plane with
            // MinPlane's normal, so that the values are comparable there.
            Plane pln = MinPlane;
            double d1 = pln.D;
            pln = MaxPlane;
            double d2 = pln.D;
            // the problem is that ve voluemCube does not map the base side of the cube
            // It cuts it slightly
            double d_min = d1 - _tollerance;
            // The accepted range runs from MinPlane's D minus the tolerance to MaxPlane's D plus
            // it. For D values 10 and 40 with tolerance 0.1, that is 9.9 to 40.1.
            double d_max = d2 + _tollerance;
            if (d_min <= _plane.D && _plane.D <= d_max)
                return true;
            return false;
        }

        /////////////////////////////////
        private bool IsPointInCube(Point3D _point, double _tollerance = 0, bool _top_bottom_only = true)
        {
            // A plane through the point with the bottom frame's normal turns the point's depth
            // into a D value for IsPlaneInCube.
            Plane pln = new Plane(_point, MinPlane.Normal);
            bool is_plane_in_cube = IsPlaneInCube(pln, _tollerance);
            if (_top_bottom_only || !is_plane_in_cube)
                return is_plane_in_cube;
            // The in-plane test maps the point into the frame at MinPlane and requires X and Y
            // within 0 to 1. Only that one frame's extent is checked, and if its position is not
            // found the point passes.
            CoordinateSystem cs = null;
            if (CoordinateSystems.TryGetValue(MinPlane, out cs))
            {
                // The point already lies on pln, so the projection leaves it in place. Only X and
                // Y of the mapped point are tested.
                Point3D pt3 = pln.Project(_point);
                Point3D pt2 = cs.Invert().Transform(pt3);
                if (pt2.X < 0 || pt2.Y < 0 || pt2.X > 1 || pt2.Y > 1)
                    return false;
            }
            return true;
        }

        /////////////////////////////////////////////////////////////////////////
        private struct FrameDataInfo
        {
            /// <summary>
            /// Being a struct, it is copied on each return. Its fields can be passed as out
            /// arguments, which is how the lookup and the conversion write ErrorCode into it
            /// directly.
            /// </summary>
            public IRawFrameID FrameID;
            public IRawFrameData FrameData;
            public CoordinateSystem FramePosition;
            public ErrorCode ErrorCode;
        }
        
        /////////////////////////////////////////////////////////////////////////
        private IDataProvider DataProvider
        {
            // Supplies frame data for frame IDs; every fetch here goes through it, including each
            // point sample.
            get;
            set;
        }

        /////////////////////////////////////////////////////////////////////////
        /// Volume cube needs its own frame manager, because one volume cube may store multiple frame streams inside
        /// The volume cube frame manager is using frame depositories that provide frames
        /// Frame depositories are providing image handles(ID) and hold this instance inside.
        /// Image handles(ID) knows which depository they belong to, and hand over the responsibility to return frame data back to their depositories. 
        /// To do so, they need to now mapping from data pixel system into the patient coordinate system. So they need it to calculate the distance.
        /// So the Image handle is actually mapping defined in the scene, however its source data is defined by the depository.
        /// Image handle has to know hos to map given point in patient coordinate system to the 2D frame, and it has to knows on which frame it should return pixel value.
        private Dictionary<CoordinateSystem, IRawFrameID> mFrames = new Dictionary<CoordinateSystem, IRawFrameID>();

        /////////////////////////////////////////////////////////////////////////
        private CoordinateSystem GetClosestFrame(CoordinateSystem _3D_to_pixel, out ErrorCode _error)
        {
            CoordinateSystem cs = null;
            // FrameNotFound stays as the result when no view mapping is given; otherwise the plane
            // search overwrites it.
            _error = ErrorCode.FrameNotFound;
            if (_3D_to_pixel != null)
            {
                Plane plane = GetPlane(_3D_to_pixel);
                cs = GetClosestFrame(plane, out _error);
            }
            return cs;
        }
        
        /////////////////////////////////////////////////////////////////////////
        private FrameDataInfo GetFrameData(CoordinateSystem _3D_to_pixel)
        {
            FrameDataInfo info = FindClosestFrameID(_3D_to_pixel);
            // When the provider returns data, the lookup's error code is kept; otherwise the
            // provider's code replaces it, while any found position stays set.
            DataProviderFrameInfo frameInfo = DataProvider.GetFrameData(info.FrameID);
            if (frameInfo.FrameData != null)
                info.FrameData = frameInfo.FrameData;
            else
                info.ErrorCode = frameInfo.ErrorCode;
            return info;
        }

        /////////////////////////////////////////////////////////////////////////
        private async Task<FrameDataInfo> GetFrameDataAsync(CoordinateSystem _3D_to_pixel, bool _try_again)
        {
            FrameDataInfo result = FindClosestFrameID(_3D_to_pixel);
            // Same merge as GetFrameData, with the provider call awaited and _try_again passed
            // through.
            DataProviderFrameInfo frameInfo = await DataProvider.GetFrameDataAsync(result.FrameID, _try_again);
            if (frameInfo.FrameData != null)
                result.FrameData = frameInfo.FrameData;
            else
                result.ErrorCode = frameInfo.ErrorCode;
            return result;
        }

        /////////////////////////////////////////////////////////////////////////
        private FrameDataInfo FindClosestFrameID(CoordinateSystem _3D_to_pixel)
        {
            // Starts with no data and no ID, so callers can test FrameData for null to detect any
            // failure.
            FrameDataInfo info = new FrameDataInfo();
            info.FrameData = null;
            info.FrameID = null;

            info.FramePosition = GetClosestFrame(_3D_to_pixel, out info.ErrorCode);
            // The position comes from the plane table, which is built from mFrames' keys, and the
            // ID is read back from mFrames with that position.
            if (info.FramePosition != null && !mFrames.TryGetValue(info.FramePosition, out info.FrameID))
                info.ErrorCode = ErrorCode.FrameNotFound;

            return info;
        }

        /////////////////////////////
        private double? GetValue(Point3D _pt2, IRawFrameID _frameID)
        {
            // The frame data is fetched again for each sample. A missing frame is logged and gives
            // null.
            DataProviderFrameInfo frameInfo = DataProvider.GetFrameData(_frameID);
            IRawFrameData frame_data = frameInfo.FrameData;
            if (frame_data == null)
            {
                LogManager.GetLogger().Error(frameInfo.ErrorCode.ToString());
                return null;
            }

            // _pt2 is in normalized frame coordinates, and anything outside the unit square is off
            // the frame.
            if(_pt2.X < 0 || _pt2.Y < 0 || _pt2.X > 1 || _pt2.Y > 1)
                return null;

            double pixel_x_width = 1.0 / frame_data.Width;
            double pixel_y_width = 1.0 / frame_data.Height;

            // Shifts by half a pixel so that integer values fall on pixel centers, which gives fX
            // = X * Width - 0.5. For Width 4, X = 0.5 gives fX = 1.5, halfway between pixels 1 and
            // 2.
            double fX = (_pt2.X - pixel_x_width / 2.0) * frame_data.Width;
            double fY = (_pt2.Y - pixel_y_width / 2.0) * frame_data.Height;

            // The cast truncates toward zero, so fX = -0.3 near the left edge gives nX = 0 rather
            // than -1.
            int nX = (int)fX;
            int nY = (int)fY;

            double xInt1 = fX - nX;
            double yInt1 = fY - nY;

            if (nX > frame_data.Width - 1 || nY > frame_data.Height - 1)
                return null;

            int nX2 = nX + 1;
            int nY2 = nY + 1;

            // At or past the last pixel center, or before the first, the neighbor is the same
            // pixel with weight 0, so the edge pixel is used alone. For Width 4, X = 1 gives fX =
            // 3.5, nX = 3, and only pixel 3 is used.
            if (fX >= frame_data.Width - 1 || fX < 0.0)
            {
                xInt1 = 0;
                nX2 = nX;
            }
            if (fY >= frame_data.Height - 1 || fY < 0.0)
            {
                yInt1 = 0;
                nY2 = nY;
            }

            double double1 = frame_data.GetPixel(nX, nY);
            double double2 = frame_data.GetPixel(nX, nY2);
            double double3 = frame_data.GetPixel(nX2, nY);
            double double4 = frame_data.GetPixel(nX2, nY2);

            // Blends the four pixels by the fractional offsets, first along X and then along Y. It
            // then applies the frame's rescale slope and intercept, so the value is in the same
            // units as GetData.
            return ((1 - yInt1) * ((1 - xInt1) * double1 + double3 * xInt1) + yInt1 * ((1 - xInt1) * double2 + double4 * xInt1)) * frame_data.RescaleSlope + frame_data.RescaleIntercept;
        }

        /////////////////////////////////////////////////////////////////////////
        private static IComparer<Plane> PlaneComparer = new DescendingPlaneComparer();

        /////////////////////////////////
        private IDictionary<Plane, CoordinateSystem> CreateCoordinateSystems()
        {
            // With no frames this returns an empty table, in which every lookup finds nothing.
            var result = new SortedDictionary<Plane, CoordinateSystem>(PlaneComparer);
            // Each frame position becomes the plane of its frame in a table sorted by
            // PlaneComparer. That order decides which frame is MaxPlane (first) and which is
            // MinPlane (last), and which frames are neighbors in GetOutlyingFrames. Two positions
            // whose planes the comparer ranks as equal make Add throw.
            foreach (CoordinateSystem cs in mFrames.Keys)
            {
                Plane plane = GetPlane(cs.Invert());
                result.Add(plane, cs);
            }
            return result;
        }

        /////////////////////////////////
        private Plane MinPlane
        {
            get
            {
                // Reads the table's last entry, so it throws InvalidOperationException on an empty
                // table.
                return CoordinateSystems.Last().Key;
            }
        }

        /////////////////////////////////
        private Plane MaxPlane
        {
            get
            {
                // The table's first entry; together with MinPlane it bounds the depth range in
                // IsPlaneInCube.
                return CoordinateSystems.First().Key;
            }
        }

        /////////////////////////////////
        private IDictionary<Plane, CoordinateSystem> mCoordinateSystems;
        /// <summary>
        /// Read the table through this property, never through the field, so that a table dropped
        /// by AddFrame is rebuilt before use.
        /// </summary>
        private IDictionary<Plane, CoordinateSystem> CoordinateSystems
        {
            get
            {
                // Built on first use and again after AddFrame drops it.
                if(mCoordinateSystems == null)
                {
                    mCoordinateSystems = CreateCoordinateSystems();
                }
                return mCoordinateSystems;
            }
        }

        /////////////////////////////////
        private double Tolerance { get; }
        private double BoundaryTolerance { get; }
    }
}
