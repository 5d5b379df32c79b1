/*
 * Fronts a settings store (ISetup) for callers: most getters and setters pass straight through to
 * it, while the folder-watch methods also use a DM factory and a DM object. Folder lists come
 * either from predefined paths held in memory, which take precedence, or from the store. Either
 * way they are turned into DM folder objects through the factory. Setting folders writes them to
 * the store first and then pushes the converted folders to SetupDM. The only state of its own is
 * the predefined-folder list, which only ever grows.
 */
using System.Collections.Generic;
using System.Linq;

namespace BL
{
  public class SetupBL:ISetupBL
  {
    #region Constructors
    /// <summary>
    /// No argument is checked here; CreateObject is the path that rejects null dependencies.
    /// </summary>
    public SetupBL(ISetup _setup, DM.ISetupDMFactory _setup_dm_factory, DM.ISetupDM _setup_dm)
    {
      Setup           = _setup;
      SetupDMFactory  = _setup_dm_factory;
      SetupDM         = _setup_dm;
    }
    #endregion

    #region ISetupBL Members
    public DM.ISetupDM SetupDM
    {
      get;
      private set;
    }

    public ISetup Setup { get; private set; }

    public DM.ISetupDMFactory 
      SetupDMFactory { get; private set; }

    public bool IsPredefinedFolderToWatch()
    {
      return PredefinedFoldersToWatch.Count() > 0;
    }

    public bool IsDatabaseDisabled()
    {
      return false;
    }

    public DM.IFolders GetFoldersToWatch()
    {
      // Null when no predefined folders exist and the stored list cannot be read; no folders then.
      IList<BLCommon.FolderInfo> folders_to_watch = GetFoldersInfoToWatch();
      return CreateFoldersDM(folders_to_watch ?? new List<BLCommon.FolderInfo>());
    }

    public DM.IFolders CreateFoldersDM(IEnumerable<BLCommon.FolderInfo> _folders_list)
    {
      DM.IFolders folders = SetupDMFactory.CreateFolders();

      // The input is enumerated twice, once for the capacity and once in the loop that copies it.
      List<DM.IFolder> folders_list = new List<DM.IFolder>(_folders_list.Count());
      foreach(BLCommon.FolderInfo info in _folders_list)
      {
        DM.IFolder folder = SetupDMFactory.CreateFolder();
        folder.Name = info.Name;
        folder.Path = info.Path;
        folder.LockedSince = info.LockedSince;
        // The enum cast goes by numeric value, so both LockedState enums must keep matching
        // underlying values.
        folder.LockedState = (DM.LockedState)info.LockedState;
        folders_list.Add(folder);
      }
      folders.ApplyFolders(folders_list);
      return folders;
    }

    /// <summary>
    /// Predefined folders win: if any exist, a copy of them is returned and the store is not read.
    /// Otherwise a nonzero status from the store or a null list gives null, for example status 1
    /// with a filled list still yields null.
    /// </summary>
    public IList<BLCommon.FolderInfo> GetFoldersInfoToWatch()
    {
      IList<BLCommon.FolderInfo> folders_to_watch = null;

      if(PredefinedFoldersToWatch.Count > 0)
      {
        folders_to_watch = PredefinedFoldersToWatch;
      }
      else if(Setup.GetFoldersToWatch(out folders_to_watch) != 0 || folders_to_watch == null)
        return null;

      return folders_to_watch;
    }

    public bool UseAdditionalAbsoluteYAxis()
    {
      return Setup.GetUseAdditionalAbsoluteYAxis();
    }

    public int GetWindowLeft(string _window_name)
    {
      return Setup.GetWindowLeft(_window_name);
    }

    public int GetWindowTop(string _window_name)
    {
      return Setup.GetWindowTop(_window_name);
    }

    public int GetWindowHeight(string _window_name)
    {
      return Setup.GetWindowHeight(_window_name);
    }

    public int GetWindowWidth(string _window_name)
    {
      return Setup.GetWindowWidth(_window_name);
    }

    public bool GetWindowMaximized(string _window_name)
    {
      return Setup.GetWindowMaximized(_window_name);
    }

    public int GetDoseDrawing()
    {
      return Setup.GetDoseDrawing();
    }

    public bool GetROIsVisible()
    {
      return Setup.GetROIsVisible();
    }

    public void SetWindowLeft(string _window_name, int _left)
    {
      Setup.SetWindowLeft(_window_name, _left);
    }

    public void SetWindowTop(string _window_name, int _top)
    {
      Setup.SetWindowTop(_window_name, _top);
    }

    public void SetWindowHeight(string _window_name, int _height)
    {
      Setup.SetWindowHeight(_window_name,_height);
    }
    
    public void SetWindowWidth(string _window_name, int _width)
    {
      Setup.SetWindowWidth(_window_name,_width);
    }

    public void SetWindowMaximized(string _window_name, bool _is_maximized)
    {
      Setup.SetWindowMaximized(_window_name,_is_maximized);
    }

    /// <summary>
    /// A null list changes nothing. The store is written before SetupDM is told, so the monitoring
    /// side gets the same list that was saved.
    /// </summary>
    public void SetFoldersToWatch(List<BLCommon.FolderInfo> _folders_list)
    {
      if(_folders_list == null)
        return;

      // 1) update on Setup
      Setup.SetFoldersToWatch(_folders_list);
            
      // 2) update folders in monitoring process
      DM.IFolders folders = CreateFoldersDM(_folders_list);
      SetupDM.UpdateFoldersToWatch(folders);
    }

    /// <summary>
    /// Names are numbered from zero on each call, so two calls with two paths each add Folder0,
    /// Folder1, Folder0, Folder1.
    /// </summary>
    public void SetPredefinedFoldersToWatch(IEnumerable<string> _folder_paths)
    {
      int folder_index = 0;
      foreach(string folder_path in _folder_paths)
      {
        BLCommon.FolderInfo info = new BLCommon.FolderInfo();
        info.Name = "Folder" + folder_index;
        info.Path = folder_path;
        mPredefinedFoldersToWatch.Add(info);
        folder_index++;
      }
    }

    public void SetDoseDrawing(int _dose_drawing)
    {
      Setup.SetDoseDrawing(_dose_drawing);
    }

    public void SetROIsVisible(bool _is_visible)
    {
      Setup.SetROIsVisible(_is_visible);
    }

    /// <summary>
    /// Server mode needs both the license-server flag from SetupDM and the stored setting; either
    /// false gives false.
    /// </summary>
    public bool GetIsServer()
    {
      return SetupDM.IsLicenseServerAllowed && Setup.GetIsServer();
    }

    public void SetIsServer(bool _is_server)
    {
      Setup.SetIsServer(_is_server);
    }

    public string GetDbSrvrInstanceName()
    {
      return Setup.GetDbSrvrInstanceName();
    }

    public string GetDbSrvrName()
    {
      return Setup.GetDbSrvrName();
    }

    public string GetDbName()
    {
      return Setup.GetDbName();
    }

    public string GetDbConnectionString()
    {
      return Setup.GetDbConnectionString();
    }

    /// <summary>
    /// Only null counts as undefined; an empty string still returns true.
    /// </summary>
    public bool DbConnectionStringDefined()
    {
      if(GetDbConnectionString() == null)
        return false;
      return true;
    }

    public bool GetDoNotShowDbProblemWindow()
    {
      return Setup.GetDoNotShowDbProblemWindow();
    }

    public void SetDoNotShowDbProblemWindow(bool _do_not_show)
    {
      Setup.SetDoNotShowDbProblemWindow(_do_not_show);
    }
    #endregion
    #region Methods
    /// <summary>
    /// Returns null instead of an instance if any of the three dependencies is null.
    /// </summary>
    public static ISetupBL CreateObject(ISetup _setup, DM.ISetupDMFactory _setup_dm_factory, DM.ISetupDM _setup_dm)
    {
      if(_setup != null && _setup_dm_factory != null && _setup_dm != null)
        return new SetupBL(_setup, _setup_dm_factory, _setup_dm);
      return null;
    }
    #endregion
    #region Properties
    /// <summary>
    /// Each read copies the list through ToList, so callers get a snapshot and cannot change the
    /// stored folders.
    /// </summary>
    private IList<BLCommon.FolderInfo> PredefinedFoldersToWatch
    {
      get
      {
        return mPredefinedFoldersToWatch.ToList();
      }
    }
    #endregion
    #region Members
    private IList<BLCommon.FolderInfo> mPredefinedFoldersToWatch = new List<BLCommon.FolderInfo>();
    #endregion
  }
}
