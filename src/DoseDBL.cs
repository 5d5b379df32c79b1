/*
 * Turns dose grids into volume cubes for sampling values and rendering images, caching one cube
 * per dose. A cube request for a dose without a provider creates one, stores it on the dose and
 * starts asynchronous initialization. When that finishes, the dose is recorded as initialized and
 * DoseLoaded is raised. Each cube is built from the provider's frames, and each frame is placed
 * with a coordinate system derived from the dose geometry. ClearCache drops the cubes, providers
 * and initialized marks of a plan's doses so they are rebuilt on the next request.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Usuals;

namespace BL
{
  public class DoseDBL : IDoseDBL
  {
    public DoseDBL(IBLClassFactory _bl_class_factory)
    {
      BLClassFactory = _bl_class_factory;
    }

    private IBLClassFactory BLClassFactory { get; }
    /// <summary>
    /// Keyed by dose instance. A cube is stored only when creation returns non-null.
    /// </summary>
    private Dictionary<IDose, IVolumeCube> mDoseVolumeCubes = new Dictionary<IDose, IVolumeCube>();
    /// <summary>
    /// Records doses whose initializer has finished. IsDoseInitialized searches it, and ClearCache
    /// removes entries from it.
    /// </summary>
    private ConcurrentBag<IDose>           InitializedDoses { get; } = new ConcurrentBag<IDose>();

    public event EventHandler<DoseLoadedEventArgs> DoseLoaded;

    public ImageSource GetDoseImage(CoordinateSystem _3D_to_pixel, double _width, double _height, IDose _dose)
    {
      // A zero width or height yields no image rather than an empty one.
      if (_3D_to_pixel == null || _dose == null || _width == 0 || _height == 0)
      {
        return null;
      }

      var vol_cube = GetVolumeCube(_dose);

      if (vol_cube == null)
      {
        return null;
      }

      // The same palette is used for every dose image.
      IColorPallete colorPallete = new ColorPalleteDose();
      colorPallete.ColorPallete = ColorPalette.IBA;

      return vol_cube.GetImageSource(_3D_to_pixel, _width, _height, colorPallete);
    }

    public double? GetDoseValue(Point3D _position3D, IDose _dose)
    {
      var vol_cube = GetVolumeCube(_dose);

      if (vol_cube == null)
      {
        return null;
      }

      return vol_cube.GetValue(_position3D);
    }

    /// <summary>
    /// Get <see cref="IVolumeCube"/> for <see cref="_dose"/>.
    /// If <see cref="IVolumeCube"/> for <see cref="_dose"/> done not exist yet, it will create it.
    /// </summary>
    /// <param name="_dose"></param>
    /// <returns></returns>
    public IVolumeCube GetVolumeCube(IDose _dose)
    {
      if (_dose == null)
      {
        return null;
      }

      IVolumeCube vol_cube = null;

      // A miss creates the cube once. Later calls for the same dose return the cached instance
      // until ClearCache removes it.
      if (!mDoseVolumeCubes.TryGetValue(_dose, out vol_cube))
      {
        vol_cube = CreateVolumeCube(_dose);

        if (vol_cube != null)
        {
          mDoseVolumeCubes.Add(_dose, vol_cube);
        }
      }

      return vol_cube;
    }

    public void ClearCache(IPlan _plan)
    {
      if (_plan == null)
      {
        return;
      }

      IList<IDose> initialized_doses_clear = new List<IDose>();

      foreach (var dose in _plan.Doses)
      {
        if (mDoseVolumeCubes.ContainsKey(dose))
        {
          mDoseVolumeCubes.Remove(dose);
        }
        // Dropping the provider forces a new provider and a new initialization on the next cube
        // request.
        dose.DataProvider = null;
      }

      IDose d;

      // ConcurrentBag cannot remove a given item, so the bag is drained and the doses not in the
      // plan are put back. For a bag of A, B and C and a plan holding B, A and C remain.
      while (InitializedDoses.Any())
      {
        InitializedDoses.TryTake(out d);
        if (!_plan.Doses.Contains(d))
        {
          initialized_doses_clear.Add(d);
        }
      }

      foreach (var dose in initialized_doses_clear)
      {
        InitializedDoses.Add(dose);
      }
    }

    private Dicom.Imaging.DicomImage GetDicomDoseImage(IDose _dose)
    {
      foreach (var dataSourceInfo in _dose.DataSourceInfoInterface.Sources)
      {
        if (dataSourceInfo.SourceAvailable)
        {
          return new Dicom.Imaging.DicomImage(dataSourceInfo.Source);
        }
      }

      return null;
    }

    /// <summary>
    /// Create <see cref="IVolumeCube"/> of <see cref="_dose"/>.
    /// </summary>
    /// <param name="_dose"></param>
    /// <returns></returns>
    private IVolumeCube CreateVolumeCube(IDose _dose)
    {
      IDataProvider data_provider = GetDataProvider(_dose);

      IVolumeCube vol_cube = BLClassFactory.CreateVolumeCube(data_provider);

      // Frames whose info is not an int are skipped and get no coordinate system.
      foreach (var rawFrameId in data_provider.Frames())
      {
        int? frame = data_provider.GetFrameDataInfo(rawFrameId) as int?;
        if (frame != null)
        {
          var coordinateSystem = GetCoordinateSystemForFrame(_dose, (int) frame);

          vol_cube.AddFrame(coordinateSystem, rawFrameId);
        }
      }

      vol_cube.FOR = _dose.FOR;

      return vol_cube;
    }

    private CoordinateSystem GetCoordinateSystemForFrame(IDose _dose, int _frame)
    {
      // The row and column axes span the whole grid: 100 columns at a column spacing of 2.5 give a
      // row axis of length 250.
      double spacingX = _dose.Colums * _dose.PixelSpacingColumn;
      double spacingY = _dose.Rows * _dose.PixelSpacingRow;

      var zdir = _dose.OrientationRow.CrossProduct(_dose.OrientationColumn);
      // Half a pixel is subtracted along both in-plane directions, moving the origin from the
      // centre of the first pixel to its corner. With a spacing of 2.5, that is 1.25 along the row
      // direction.
      var row_offsetingDirectionHalfStep = 0.5 * _dose.PixelSpacingColumn * _dose.OrientationRow.ToVector3D();
      var column_offsetingDirectionHalfStep = 0.5 * _dose.PixelSpacingRow * _dose.OrientationColumn.ToVector3D();

      // Each frame is shifted along the plane normal by its grid frame offset. A position with z
      // 10, a normal of (0, 0, 1) and an offset of 6 gives z 16.
      double normalOfst = _dose.GridFrameOffsetVector[_frame];
      var position = _dose.Position;
      position = position + normalOfst * zdir;
      var point = (position.ToVector3D() - row_offsetingDirectionHalfStep - column_offsetingDirectionHalfStep).ToPoint3D();

      return new CoordinateSystem(point, _dose.OrientationRow.ScaleBy(spacingX), _dose.OrientationColumn.ScaleBy(spacingY), zdir.ToVector3D());
    }

    /// <summary>
    /// Get <see cref="IDataProvider"/> for <see cref="_dose"/> or create it if it does not exist yet.
    /// </summary>
    /// <param name="_dose"></param>
    /// <returns></returns>
    private IDataProvider GetDataProvider(IDose _dose)
    {
      // The provider is stored on the dose, so it is created and its initialization is started
      // once per dose until ClearCache drops it.
      IDataProvider data_provider = _dose?.DataProvider;

      if (data_provider == null)
      {
        data_provider = CreateDataProvider(_dose);
        _dose.DataProvider = data_provider;
      }

      return data_provider;
    }

    /// <summary>
    /// Create <see cref="IDataProvider"/> for <see cref="_dose"/>. Ready to use (for inner purposes)
    /// </summary>
    /// <param name="_dose"></param>
    /// <returns></returns>
    private IDataProvider CreateDataProvider(IDose _dose)
    {
      // The cached provider wraps the raw dose reader and holds the initializer, which
      // CancelInitialization reaches through it.
      var cached_raw_data_provider = new DataProviderCached<IDose>(new RawDataProviderDose(_dose), _dose);

      var initializer = new AsyncInitializer<IDose, IRawFrameID>();
      initializer.SetInitializationObject(cached_raw_data_provider);
      cached_raw_data_provider.Initializer = initializer;
      initializer.TaskFinished += Initializer_TaskFinished;
      // Initialization runs asynchronously, so the provider is returned before its data is ready.
      initializer.InitializeAsync();

      return cached_raw_data_provider;
    }

    private void Initializer_TaskFinished(object _sender, IRawFrameID _e)
    {
      // The dose is recovered from the initializer rather than captured, so one handler serves
      // every dose.
      IDose d = (_sender as AsyncInitializer<IDose, IRawFrameID>)?.InitializationObject?.GetInitializedObject();

      if (d != null)
      {
        NotifyDoseLoaded(d);
      }
    }

    private void NotifyDoseLoaded(IDose _dose)
    {
      InitializedDoses.Add(_dose);

      DoseLoaded?.Invoke(this, new DoseLoadedEventArgs { Dose = _dose });
    }
    
    public bool EqualGeometry(IDose _dose0, IDose _dose1)
    {
      if (_dose0 == null || _dose1 == null)
      {
        return false;
      }

      // All comparisons are exact, including the doubles and every frame offset in order, so doses
      // that differ only by rounding count as different.
      if (_dose0.PixelSpacingColumn == _dose1.PixelSpacingColumn &&
        _dose0.PixelSpacingRow == _dose1.PixelSpacingRow &&
        _dose0.OrientationColumn == _dose1.OrientationColumn &&
        _dose0.OrientationRow == _dose1.OrientationRow &&
        _dose0.Rows == _dose1.Rows &&
        _dose0.Colums == _dose1.Colums &&
        _dose0.Position == _dose1.Position &&
        _dose0.GridFrameOffsetVector.SequenceEqual(_dose1.GridFrameOffsetVector) &&
        _dose0.FOR == _dose1.FOR)
      {
        return true;
      }

      return false;
    }

    public bool IsDoseInitialized(IDose _dose)
    {
      return InitializedDoses.Contains(_dose);
    }
    
    /// <summary>
    /// Does nothing when the dose has no cached provider or no initializer.
    /// </summary>
    public void CancelInitialization(IDose _dose)
    {
      (_dose.DataProvider as DataProviderCached<IDose>)?.Initializer?.CancelAsync();
    }
  }
}
