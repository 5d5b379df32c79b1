/*
 * Keeps the program's settings in one XML document held in memory and written back to the file
 * after every change. Typed getters read a child element of the root, or an attribute of a named
 * Window element, and fall back to a default when it is missing or does not parse. Setters change
 * the same places and call Save while still holding mLock. Folder lists live under FoldersToWatch,
 * either directly in the root or inside a Section chosen by an IRegistryKey name, and each write
 * replaces the whole list. After construction, every read and write of the document happens under
 * mLock, so calls from several threads are serialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BLCommon;

namespace BL
{
    /// <summary>
    /// Settings kept in an XML file: one element per value under the root &lt;Setup&gt; (e.g. &lt;DbConnectionString&gt;),
    /// &lt;Window Name=".." Left=".." Top=".." Height=".." Width=".." Maximized=".."/&gt; per window,
    /// &lt;FoldersToWatch&gt; with &lt;Folder Name Path LockedState LockedSince/&gt; items, and &lt;Section Name=".."&gt;
    /// elements holding the folders of a named section. Every change is saved at once.
    /// </summary>
    public class Setup : ISetup
    {
        /// <summary>
        /// Reads the settings file; a missing file gives the defaults.
        /// </summary>
        public Setup(string _file_path)
        {
            mFilePath = _file_path;
            // A file that exists but is not well-formed XML makes XDocument.Load throw from the
            // constructor. A missing file starts an empty Setup root, which the first setter
            // writes out.
            mDocument = File.Exists(_file_path) ? XDocument.Load(_file_path) : new XDocument(new XElement("Setup"));
        }

        /// <summary>
        /// Seconds to collect folder changes before they are processed.
        /// </summary>
        public int FolderRefreshTimeout
        {
            // Missing, empty or non-integer text such as "5s" gives the default 5. Parsing is
            // invariant and allows no group separators, so "1,000" also gives 5.
            get { return GetInt("FolderRefreshTimeout", 5); }
            set { SetValue("FolderRefreshTimeout", value); }
        }

        public string LastExportFolder
        {
            get { return GetValue("LastExportFolder"); }
            // SetElementValue removes the element when the value is null, so after setting null
            // the getter returns null again.
            set { SetValue("LastExportFolder", value); }
        }

        /// <summary>
        /// Version of the program.
        /// </summary>
        public string Version
        {
            // Read from the assembly's version rather than from the settings file, so there is
            // nothing to set.
            get { return typeof(Setup).Assembly.GetName().Version.ToString(); }
        }

        public int GetSourcesParallelMax()
        {
            // Until a value is stored, the default follows the machine, e.g. 8 on an eight-core
            // computer.
            return GetInt("SourcesParallelMax", Environment.ProcessorCount);
        }

        public int GetFilesParallelDivider10()
        {
            return GetInt("FilesParallelDivider10", 10);
        }

        /// <summary>
        /// Returns 0 with the stored folders, or 1 with null when the stored list cannot be read.
        /// </summary>
        public int GetFoldersToWatch(out IList<FolderInfo> _folders)
        {
            try
            {
                lock (mLock)
                {
                    _folders = ReadFolders(mDocument.Root);
                }
                return 0;
            }
            catch (FormatException)
            {
                // The (int?) and (DateTime?) attribute casts in ReadFolders throw FormatException
                // on malformed text, e.g. LockedState="x". That case returns 1 with null instead
                // of throwing.
                _folders = null;
                return 1;
            }
        }

        public IReadOnlyList<FolderInfo> GetFoldersToWatch(IRegistryKey _key)
        {
            lock (mLock)
            {
                // A missing section gives an empty list rather than null. Nothing here catches
                // FormatException, so a malformed attribute throws to the caller.
                return ReadFolders(GetSection(_key.Name, false));
            }
        }

        /// <summary>
        /// Returns 0 when the folders were saved, 1 when the file could not be written.
        /// </summary>
        public int SetFoldersToWatch(List<FolderInfo> _folders)
        {
            try
            {
                lock (mLock)
                {
                    // The in-memory list is replaced before Save. So when saving fails and 1 is
                    // returned, the document still holds the new folders, and the next successful
                    // Save writes them.
                    WriteFolders(mDocument.Root, _folders);
                    Save();
                }
                return 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.LogManager.GetLogger().Error(e);
                return 1;
            }
        }

        public void SetFoldersToWatch(IRegistryKey _key, List<FolderInfo> _folders)
        {
            lock (mLock)
            {
                // The Section element is created when missing, so the first write for a new key
                // appends it to the root.
                WriteFolders(GetSection(_key.Name, true), _folders);
                Save();
            }
        }

        public int GetWindowLeft(string _window_name)
        {
            return GetWindowInt(_window_name, "Left", 0);
        }

        public int GetWindowTop(string _window_name)
        {
            return GetWindowInt(_window_name, "Top", 0);
        }

        public int GetWindowHeight(string _window_name)
        {
            // Defaults of 768 high and 1024 wide apply to a window never saved, or one whose
            // attribute does not parse.
            return GetWindowInt(_window_name, "Height", 768);
        }

        public int GetWindowWidth(string _window_name)
        {
            return GetWindowInt(_window_name, "Width", 1024);
        }

        public bool GetWindowMaximized(string _window_name)
        {
            // SetWindowMaximized stores 1 or 0, and any non-zero integer reads as true.
            return GetWindowInt(_window_name, "Maximized", 0) != 0;
        }

        public void SetWindowLeft(string _window_name, int _left)
        {
            SetWindowValue(_window_name, "Left", _left);
        }

        public void SetWindowTop(string _window_name, int _top)
        {
            SetWindowValue(_window_name, "Top", _top);
        }

        public void SetWindowHeight(string _window_name, int _height)
        {
            SetWindowValue(_window_name, "Height", _height);
        }

        public void SetWindowWidth(string _window_name, int _width)
        {
            SetWindowValue(_window_name, "Width", _width);
        }

        public void SetWindowMaximized(string _window_name, bool _is_maximized)
        {
            SetWindowValue(_window_name, "Maximized", _is_maximized ? 1 : 0);
        }

        public int GetDoseDrawing()
        {
            return GetInt("DoseDrawing", 0);
        }

        public void SetDoseDrawing(int _dose_drawing)
        {
            SetValue("DoseDrawing", _dose_drawing);
        }

        public bool GetROIsVisible()
        {
            return GetBool("ROIsVisible", true);
        }

        public void SetROIsVisible(bool _is_visible)
        {
            SetValue("ROIsVisible", _is_visible);
        }

        /// <summary>
        /// The stored server flag; SetupBL also asks the licence.
        /// </summary>
        public bool GetIsServer()
        {
            return GetBool("IsServer", false);
        }

        public void SetIsServer(bool _is_server)
        {
            SetValue("IsServer", _is_server);
        }

        public string GetDbSrvrInstanceName()
        {
            // The ?? only covers a missing element; an empty DbSrvrInstanceName element gives an
            // empty string, not the default.
            return GetValue("DbSrvrInstanceName") ?? "MSSQLLocalDB";
        }

        public string GetDbSrvrName()
        {
            return GetValue("DbSrvrName") ?? "(localdb)";
        }

        public string GetDbName()
        {
            return GetValue("DbName") ?? "BLDatabase";
        }

        /// <summary>
        /// The stored connection string; null when none is set.
        /// </summary>
        public string GetDbConnectionString()
        {
            return GetValue("DbConnectionString");
        }

        /// <summary>
        /// True when the database problem window is not to be shown.
        /// </summary>
        public bool GetDoNotShowDbProblemWindow()
        {
            return GetBool("DoNotShowDbProblemWindow", false);
        }

        /// <summary>
        /// True suppresses the database problem window.
        /// </summary>
        public void SetDoNotShowDbProblemWindow(bool _do_not_show)
        {
            SetValue("DoNotShowDbProblemWindow", _do_not_show);
        }

        public bool GetUseAdditionalAbsoluteYAxis()
        {
            return GetBool("UseAdditionalAbsoluteYAxis", false);
        }

        #region Methods
        private string GetValue(string _name)
        {
            lock (mLock)
            {
                // Takes the first child with that name, and ?. turns a missing element into null
                // so the typed getters use their defaults.
                return mDocument.Root.Element(_name)?.Value;
            }
        }

        private int GetInt(string _name, int _default)
        {
            return int.TryParse(GetValue(_name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : _default;
        }

        private bool GetBool(string _name, bool _default)
        {
            // bool.TryParse ignores case, so "True" typed by hand and "true" written by SetValue
            // both read as true. Any other text gives the default.
            return bool.TryParse(GetValue(_name), out bool value) ? value : _default;
        }

        private void SetValue(string _name, object _value)
        {
            lock (mLock)
            {
                // The value is written as XML text, e.g. true becomes "true" and 5 becomes "5",
                // which GetBool and GetInt read back. Save runs inside the lock, so no other
                // change can land between the edit and the write.
                mDocument.Root.SetElementValue(_name, _value);
                Save();
            }
        }

        private int GetWindowInt(string _window_name, string _name, int _default)
        {
            string text;
            lock (mLock)
            {
                // Casting a missing attribute to string gives null, which TryParse turns into the
                // default. Only the lookup needs the lock; parsing happens outside it.
                text = (string)GetNamedElement("Window", _window_name, false)?.Attribute(_name);
            }
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : _default;
        }

        private void SetWindowValue(string _window_name, string _name, int _value)
        {
            lock (mLock)
            {
                GetNamedElement("Window", _window_name, true).SetAttributeValue(_name, _value);
                Save();
            }
        }

        private XElement GetSection(string _section_name, bool _create)
        {
            return GetNamedElement("Section", _section_name, _create);
        }

        /// <summary>
        /// The element of the root with this Name attribute; made when asked to create it, otherwise null when missing.
        /// </summary>
        private XElement GetNamedElement(string _element, string _name, bool _create)
        {
            // Callers must hold mLock. The names are compared with plain string equality, so a
            // window saved as "Main" is not found as "main", and a null name matches an element
            // without a Name attribute.
            XElement element = mDocument.Root.Elements(_element).FirstOrDefault(item => (string)item.Attribute("Name") == _name);
            if (element == null && _create)
            {
                element = new XElement(_element, new XAttribute("Name", _name));
                mDocument.Root.Add(element);
            }
            return element;
        }

        private static List<FolderInfo> ReadFolders(XElement _parent)
        {
            List<FolderInfo> folders = new List<FolderInfo>();
            XElement list = _parent?.Element("FoldersToWatch");
            if (list == null)
            {
                return folders;
            }
            foreach (XElement item in list.Elements("Folder"))
            {
                FolderInfo folder = new FolderInfo();
                folder.Name = (string)item.Attribute("Name");
                folder.Path = (string)item.Attribute("Path");
                // A missing LockedState reads as 0 and a missing LockedSince as null; malformed
                // text in either throws FormatException.
                folder.LockedState = (int?)item.Attribute("LockedState") ?? 0;
                folder.LockedSince = (DateTime?)item.Attribute("LockedSince");
                folders.Add(folder);
            }
            return folders;
        }

        private static void WriteFolders(XElement _parent, IEnumerable<FolderInfo> _folders)
        {
            XElement list = new XElement("FoldersToWatch");
            foreach (FolderInfo folder in _folders)
            {
                // XElement skips null content, so a null Name, Path or LockedSince leaves that
                // attribute out instead of writing an empty one.
                list.Add(new XElement("Folder",
                    folder.Name == null ? null : new XAttribute("Name", folder.Name),
                    folder.Path == null ? null : new XAttribute("Path", folder.Path),
                    new XAttribute("LockedState", folder.LockedState),
                    folder.LockedSince.HasValue ? new XAttribute("LockedSince", folder.LockedSince.Value) : null));
            }
            // The new list is built fully before the first existing FoldersToWatch is removed. It
            // is then appended at the end of the parent, so its position in the file can move.
            _parent.Element("FoldersToWatch")?.Remove();
            _parent.Add(list);
        }

        private void Save()
        {
            // GetFullPath makes a bare name like "setup.xml" yield the current directory instead
            // of an empty string. CreateDirectory does nothing when the directory already exists.
            string directory = Path.GetDirectoryName(Path.GetFullPath(mFilePath));
            Directory.CreateDirectory(directory);
            mDocument.Save(mFilePath);
        }
        #endregion

        #region Members
        private readonly string mFilePath;
        private readonly XDocument mDocument;
        /// <summary>
        /// Guards mDocument: every method that reads or edits it takes this lock, and Save is only
        /// called while the lock is held.
        /// </summary>
        private readonly object mLock = new object();
        #endregion
    }
}
