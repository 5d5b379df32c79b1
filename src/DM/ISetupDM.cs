using System;

namespace DM
{
    /// <summary>
    /// The setup model: licence state and the watched folders in use.
    /// </summary>
    public interface ISetupDM
    {
        /// <summary>
        /// The folders being watched.
        /// </summary>
        IFolders FoldersToWatch { get; }

        /// <summary>
        /// Replaces the folders being watched.
        /// </summary>
        void UpdateFoldersToWatch(IFolders _folders);

        /// <summary>
        /// The last answer of the licence manager.
        /// </summary>
        LicenseManagerResponse LastRespond { get; set; }

        string ActivationKey { get; set; }

        string ComputerID { get; set; }

        /// <summary>
        /// Days left of the licence; -1 when expired or unknown.
        /// </summary>
        int LicenseExpiresIn { get; set; }

        bool IsLicensePermanent { get; set; }

        bool IsLicenseTrial { get; set; }

        DateTime ExpirationDate { get; set; }

        /// <summary>
        /// True when the licence allows server mode.
        /// </summary>
        bool IsLicenseServerAllowed { get; set; }
    }
}
