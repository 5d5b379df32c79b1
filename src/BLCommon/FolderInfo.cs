using System;

namespace BLCommon
{
    /// <summary>
    /// A watched folder: symbolic name, path and lock state (0 unlocked, 1 pending, 2 locked) with the time it was locked.
    /// A value type: two folders are equal when all four values are equal.
    /// </summary>
    public struct FolderInfo : IEquatable<FolderInfo>
    {
        /// <summary>
        /// Makes a folder from its four values.
        /// </summary>
        public FolderInfo(string _name, string _path, int _locked_state, DateTime _locked_since)
        {
            Name = _name;
            Path = _path;
            LockedState = _locked_state;
            LockedSince = _locked_since;
        }

        /// <summary>
        /// Symbolic name of the folder.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Full path of the folder.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 0 unlocked, 1 pending, 2 locked.
        /// </summary>
        public int LockedState { get; set; }

        /// <summary>
        /// When the folder was locked; null when not known.
        /// </summary>
        public DateTime? LockedSince { get; set; }

        /// <summary>
        /// True when all four values are equal.
        /// </summary>
        public bool Equals(FolderInfo _other)
        {
            return Name == _other.Name && Path == _other.Path && LockedState == _other.LockedState && LockedSince == _other.LockedSince;
        }

        public override bool Equals(object _other)
        {
            return _other is FolderInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, Path, LockedState, LockedSince);
        }
    }
}
