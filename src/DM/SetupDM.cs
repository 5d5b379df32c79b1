/*
 * Holds setup state: the folder collection to watch, which UpdateFoldersToWatch replaces as a
 * whole, and the last licence manager answer with its licence details, which callers set directly.
 */
using System;

namespace DM
{
    /// <summary>
    /// The setup model: licence state and the watched folders in use.
    /// </summary>
    public class SetupDM : ISetupDM
    {
        public IFolders FoldersToWatch { get; private set; } = new Folders();

        public void UpdateFoldersToWatch(IFolders _folders)
        {
            FoldersToWatch = _folders;
        }

        public LicenseManagerResponse LastRespond { get; set; }

        public string ActivationKey { get; set; }

        public string ComputerID { get; set; }

        public int LicenseExpiresIn { get; set; }

        public bool IsLicensePermanent { get; set; }

        public bool IsLicenseTrial { get; set; }

        public DateTime ExpirationDate { get; set; }

        public bool IsLicenseServerAllowed { get; set; }
    }
}
