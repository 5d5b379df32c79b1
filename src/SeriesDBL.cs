/*
 * Provides series-level imaging operations: deciding whether a series can be opened, rendering
 * slices through a per-series volume cube, and mapping between frame indexes, positions and image
 * planes. Two dictionaries cache a volume cube and a position-sorted frame list per series. The
 * first cube request creates a data provider on the series and starts its asynchronous
 * initializer. That initializer's per-frame notifications surface as ImageLoaded. ClearCache drops
 * the caches and the provider and cancels loading, so the next access rebuilds everything.
 */
using DM;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Dicom.Imaging;
using Dicom.Imaging.LUT;
using MathNet.Spatial.Euclidean;
using BaseMath;
using Usuals;

namespace BL
{
    public class SeriesDBL : ISeriesDBL
    {
        public IDataFramework DataFramework { get; }

        public SeriesDBL(IDataFramework _data_framework)
        {
            DataFramework = _data_framework;
        }


        #region ISeriesDBL

        /// <summary>
        /// Raised once for each frame the background initializer reports finished. Image is null
        /// when that frame's info is not an IImage.
        /// </summary>
        public event EventHandler<ImageLoadedEventArgs> ImageLoaded;

        /// <summary>
        /// Returns SERIES_NO_IMAGES when the series has no IImage, SERIES_MISSING_IMAGES when none
        /// is COMPLETE, and otherwise SERIES_TO_OPEN. A single complete image is enough.
        /// </summary>
        public CanOpenSeriesState_BL EvaluateCanOpenSeriesState(ISeries _series)
        {
            var images = _series.Objects
                .Where(item => item is IImage)
                .Select(item => item as IImage);

            if (!images.Any())
            {
                return CanOpenSeriesState_BL.SERIES_NO_IMAGES;
            }

            var images_completed = images.Where(item => item.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE);

            if (!images_completed.Any())
            {
                return CanOpenSeriesState_BL.SERIES_MISSING_IMAGES;
            }

            return CanOpenSeriesState_BL.SERIES_TO_OPEN;
        }

        public ImageSourceInfo GetImage(CoordinateSystem _3D_to_pixel, double _width, double _height, double _window_width, double _window_center, ISeries _series)
        {
            ImageSourceInfo ret;
            // The result is a struct filled field by field. Both early exits leave ImageSource
            // null and set only ErrorCode.
            ret.ImageSource = null;

            // A missing transform or series, or a zero width or height, fails before any cache is
            // touched. Negative sizes pass this check.
            if (_3D_to_pixel == null || _series == null || _width == 0 || _height == 0)
            {
                ret.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                return ret;
            }

            // The first call for a series builds its cube and data provider, which also starts
            // background loading.
            IVolumeCube vol = GetVolumeCube(_series);
            if (vol == null)
            {
                ret.ErrorCode = ErrorCode.FILE_NO_VOLUME;
            }
            else
            {
                ret = vol.GetImageSource(_3D_to_pixel, _width, _height, _window_width, _window_center);
            }

            return ret;
        }

        /// <summary>
        /// Same checks and cube lookup as GetImage. Only the cube call is awaited, and _try_again
        /// is passed through unchanged.
        /// </summary>
        public async Task<ImageSourceInfo> GetImageAsync(CoordinateSystem _3D_to_pixel, double _width, double _height, double _window_width, double _window_center, ISeries _series, bool _try_again)
        {
            ImageSourceInfo ret;
            ret.ImageSource = null;

            if (_3D_to_pixel == null || _series == null || _width == 0 || _height == 0)
            {
                ret.ErrorCode = ErrorCode.UNKNOWN_ERROR;
                return ret;
            }

            IVolumeCube vol = GetVolumeCube(_series);
            if (vol == null)
            {
                ret.ErrorCode = ErrorCode.FILE_NO_VOLUME;
            }
            else
            {
                ret = await vol.GetImageSourceAsync(_3D_to_pixel, _width, _height, _window_width, _window_center, _try_again);
            }

            return ret;
        }

        public MathNet.Spatial.Euclidean.CoordinateSystem GetInitialPosition(ISeries _series)
        {
            var imagesEnumerable = GetImages(_series.Objects);
            var imagePlaneInitial = GetInitialImagePlanePosition(imagesEnumerable);
            // Null only when the first image's orientation yields no normal. An empty image list
            // gives a default plane instead.
            if (imagePlaneInitial != null)
            {
                return GetCoordinateSystemFromPlane(_series, imagePlaneInitial.Value);
            }
            else
            {
                return null;
            }
        }

        public MathNet.Spatial.Euclidean.CoordinateSystem GetCoordinateSystemFromPlane(ISeries _series, MathNet.Spatial.Euclidean.Plane _plane)
        {
            // Only complete images are candidates. Null is returned when no image plane matches.
            var image = GetClosestOriginalImage(_plane, GetImages(_series.Objects));
            if (image == null)
            {
                return null;
            }
            return DataFramework.ImageDBL.GetCoordinateSystemFromImage(image);
        }

        public IEnumerable<MathNet.Spatial.Euclidean.Plane> GetImagePlanes(ISeries _series)
        {
            var images = GetImages(_series.Objects);
            // GetImagePlane runs twice per image. Images whose plane cannot be built are skipped.
            return images.Where(image => GetImagePlane(image) != null).Select(image => GetImagePlane(image).Value);
        }

        public void ClearCache(ISeries _series)
        {
            if (_series == null)
            {
                return;
            }

            // Both per-series caches and the series' data provider are dropped and any background
            // loading of the series is cancelled. The next access rebuilds everything.
            if (mVolumeCubes.ContainsKey(_series))
            {
                mVolumeCubes.Remove(_series);
            }

            if (mSortedSeriesObjects.ContainsKey(_series))
            {
                mSortedSeriesObjects.Remove(_series);
            }

            // The handler is detached before the provider is dropped, so the old loader no longer
            // raises ImageLoaded through this object.
            CancelInitialization(_series);
            if ((_series.DataProvider as DataProviderCached<ISeries>)?.Initializer is AsyncInitializer<ISeries, IRawFrameID> initializer)
            {
                initializer.TaskFinished -= Initializer_TaskFinished;
            }
            // The next GetDataProvider call creates a new provider and starts a new initializer.
            _series.DataProvider = null;
        }

        public int GetFrameIndex(ISeries _series, MathNet.Spatial.Euclidean.CoordinateSystem _position)
        {
            var list = GetSortedSeriesObjects(_series);
            if (list == null)
            {
                return 0;
            }

            // Returns -1 when no frame matches under ImagePlanesComparer, and 0 when no list can
            // be built.
            return list.IndexOfKey(_position);
        }

        public CoordinateSystem GetFramePosition(ISeries _series, int _frame)
        {
            var objs = GetSortedSeriesObjects(_series);

            if (objs == null) {
                return null;
            }

            // Frame indexes are positions in the sorted list, from 0 to Count - 1.
            if (_frame < 0 || _frame >= objs.Count) {
                return null;
            }

            // SortedList does not expose list indexing to LINQ, so ElementAt walks the entries and
            // the cost grows with the frame index.
            return objs.ElementAt(_frame).Key as MathNet.Spatial.Euclidean.CoordinateSystem;
        }

        public double? GetSliceLocation(ISeries _series, int _frame)
        {
            double? ret = null;

            var objs = GetSortedSeriesObjects(_series);
            if (objs == null)
            {
                return null;
            }

            if (_frame < 0 || _frame >= objs.Count)
            {
                return null;
            }

            var kvp = objs.ElementAt(_frame);
            var image = kvp.Value as IImage;
            if (image != null)
            {
                ret = image.SliceLocation;
            }

            return ret;
        }

        public int GetMaxIndex(ISeries _series)
        {
            var objs = GetSortedSeriesObjects(_series);

            if (objs == null) {
                return 0;
            }

            // Ten frames give 9, and an empty list gives -1. When no list can be built, 0 is
            // returned.
            return objs.Count() - 1;
        }

        public int GetMinIndex(ISeries _series)
        {
            // Indexes always start at 0.
            return 0;
        }

        #endregion

        #region internal

        /// <summary>
        /// Builds a plane through the centre of the bounding box of all image positions, using the
        /// first image's row × column normal. Example: positions at z = 0 and z = 100 give a centre
        /// at z = 50.
        /// </summary>
        internal System.Nullable<MathNet.Spatial.Euclidean.Plane> GetInitialImagePlanePosition(IEnumerable<IImage> _images)
        {
            if (_images.Count() == 0)
            {
                // No images yields a default Plane, not null.
                return new System.Nullable<MathNet.Spatial.Euclidean.Plane>(new MathNet.Spatial.Euclidean.Plane());
            }

            var positions = _images.Select(image => image.Position).ToArray();
            var min = new MathNet.Spatial.Euclidean.Vector3D(
                positions.Min(point => point.X),
                positions.Min(point => point.Y),
                positions.Min(point => point.Z));
            
            var max = new MathNet.Spatial.Euclidean.Vector3D(
                positions.Max(point => point.X),
                positions.Max(point => point.Y),
                positions.Max(point => point.Z));
            
            var point = 0.5 * (min + max);

            var image1 = _images.ElementAt(0);
            var orientationRow = image1.OrientationRow;
            var orientationColumn = image1.OrientationColumn;

            MathNet.Spatial.Euclidean.UnitVector3D normal;
            try
            {
                normal = orientationRow.CrossProduct(orientationColumn);
            }
            catch
            {
                // Orientations whose cross product cannot form a unit normal end here with null.
                return null;
            }
            
            return new MathNet.Spatial.Euclidean.Plane(point.ToPoint3D(), normal);
        }

        /// <summary>
        /// Maps each buildable image plane to its image; images with equal planes keep the last
        /// one. The nearest plane is chosen with no distance limit (double.MaxValue).
        /// </summary>
        internal DM.IImage GetClosestOriginalImage(MathNet.Spatial.Euclidean.Plane _plane, IEnumerable<IImage> _images)
        {
            var dictionary = new Dictionary<MathNet.Spatial.Euclidean.Plane, DM.IImage>();
            foreach (var image in _images)
            {
                var imagePlane = GetImagePlane(image);
                if (imagePlane != null)
                {
                    dictionary[imagePlane.Value] = image;
                }
            }

            DM.IImage im = null;
            var closest = _plane.GetClosestPlane(dictionary.Keys, double.MaxValue);
            if (closest.HasValue)
            {
                dictionary.TryGetValue(closest.Value, out im);
            }

            return im;
        }

        #endregion

        #region private

        private System.Collections.Generic.Dictionary<ISeries, IVolumeCube> mVolumeCubes = new System.Collections.Generic.Dictionary<ISeries, IVolumeCube>();
        /// <summary>
        /// Per series, coordinate systems ordered by ImagePlanesComparer, each mapped to its image
        /// object.
        /// </summary>
        private System.Collections.Generic.Dictionary<ISeries, System.Collections.Generic.SortedList<object, object>> mSortedSeriesObjects = new System.Collections.Generic.Dictionary<ISeries, System.Collections.Generic.SortedList<object, object>>();

        private void CancelInitialization(ISeries _series)
        {
            (_series.DataProvider as DataProviderCached<ISeries>)?.Initializer?.CancelAsync();
        }

        private System.Collections.Generic.SortedList<object,object> GetSortedSeriesObjects(ISeries _series)
        {
            if (_series == null)
            {
                return null;
            }

            if (!mSortedSeriesObjects.ContainsKey(_series))
            {
                // A list is built only when a volume cube exists; otherwise nothing is cached and
                // the next call tries again.
                if (GetVolumeCube(_series) == null)
                {
                    return null;
                }

                // Every IImage is taken here regardless of completeness, unlike GetImages. Images
                // whose positions compare equal overwrite each other.
                var objects = new System.Collections.Generic.SortedList<object, object>(new ImagePlanesComparer());
                foreach (var obj in _series.Objects)
                {
                    if (obj is DM.IImage)
                    {
                        MathNet.Spatial.Euclidean.CoordinateSystem srcToDst = DataFramework.ImageDBL.GetCoordinateSystemFromImage(obj as DM.IImage);
                        if (srcToDst != null)
                        {
                            objects[srcToDst] = obj;
                        }
                    }
                }
                // Kept until ClearCache removes it.
                mSortedSeriesObjects.Add(_series, objects);
            }

            return mSortedSeriesObjects[_series];
        }

        private IVolumeCube GetVolumeCube(ISeries _series)
        {
            IVolumeCube cube = null;
            if (!mVolumeCubes.TryGetValue(_series, out cube))
            {
                cube = CreateVolumeCube(_series);
                // Only non-null cubes are cached, so a null result is retried on the next call.
                if (cube != null)
                {
                    mVolumeCubes.Add(_series, cube);
                }
            }

            return cube;
        }

        private IVolumeCube CreateVolumeCube(ISeries _series)
        {
            //
            // Gather the frames
            //
            IDataProvider prov = GetDataProvider(_series);
            // Non-image frames and images without a coordinate system are left out of the cube.
            IVolumeCube cube = DataFramework.BLClassFactory.CreateVolumeCube(prov);
            foreach (IRawFrameID frame in prov.Frames())
            {
                IImage im = prov.GetFrameDataInfo(frame) as IImage;
                if (im != null)
                {
                    var coordinateSystem = DataFramework.ImageDBL.GetCoordinateSystemFromImage(im);
                    if (coordinateSystem == null)
                    {
                        continue;
                    }

                    cube.AddFrame(coordinateSystem, frame);
                }
            }

            //
            // Set FOR
            //
            cube.FOR = _series.FOR;

            return cube;
        }

        private DicomImage GetDicomImage(DM.IImage _image)
        {
            foreach (IDataSourceInfo info in _image.DataSourceInfoInterface.Sources)
            {
                if (info.SourceAvailable)
                {
                    // The first available source is opened at frame 0.
                    return new DicomImage(info.Source, 0);
                }
            }

            return null;
        }

        private IEnumerable<IImage> GetImages(IEnumerable<object> _objects)
        {
            foreach (var obj in _objects)
            {
                if (obj is IImage)
                {
                    var image = obj as IImage;
                    // Completeness is checked when the sequence is enumerated, not when this
                    // method is called.
                    if (image.CompletenessStateInterface.CompletenessState == CompletenessStateType.COMPLETE)
                    {
                        yield return image;
                    }
                }
            }
        }

        private MathNet.Spatial.Euclidean.Plane? GetImagePlane(IImage _image)
        {
            try
            {
                var origin = _image.Position;
                var orientationRow = _image.OrientationRow;
                var orientationColumn = _image.OrientationColumn;
                // The plane runs through the image position with the row × column normal; any
                // exception gives null.
                return new MathNet.Spatial.Euclidean.Plane(origin, orientationRow.CrossProduct(orientationColumn));
            }
            catch
            {
                return null;
            }
        }


        private IDataProvider GetDataProvider(ISeries _series)
        {
            // The provider is created on first use and stored on the series, so later calls reuse
            // it and its loader until ClearCache drops it. A null series throws at the assignment.
            var prov = _series?.DataProvider;
            if (prov == null) {
                prov = CreateDataProvider(_series);
                _series.DataProvider = prov;
            }
            return prov;
        }

        private IDataProvider CreateDataProvider(ISeries _series)
        {
            // The provider receives the lazy filter of complete images.
            var images_series = new RawDataProviderSeries(GetImages(_series.Objects));
            var provider = new DataProviderCached<ISeries>(images_series, _series);

            //
            // Asynchronous initialization of images.
            //
            AsyncInitializer<ISeries, IRawFrameID> async_init = new AsyncInitializer<ISeries, IRawFrameID>();
            async_init.SetInitializationObject(provider);
            provider.Initializer = async_init;
            // The handler is attached before InitializeAsync, so no finish notification is missed;
            // ClearCache detaches it.
            async_init.TaskFinished += Initializer_TaskFinished;
            async_init.InitializeAsync();
            return provider;
        }

        private void Initializer_TaskFinished(object sender, IRawFrameID frame)
        {
            // The series is recovered from the initializer that raised the event. If its provider
            // was cleared meanwhile, GetDataProvider creates a new one.
            var series = (sender as AsyncInitializer<ISeries, IRawFrameID>)
                ?.InitializationObject
                ?.GetInitializedObject();
            if (series != null) {
                var image = GetDataProvider(series).GetFrameDataInfo(frame) as IImage;
                NotifyImageLoaded(series, image);
            }
        }

        private void NotifyImageLoaded(ISeries _series, IImage _image)
        {
            ImageLoaded?.Invoke(
                this,
                new ImageLoadedEventArgs() {
                    Series = _series,
                    Image = _image
                });
        }

        #endregion
    }
}
