/*
 * Checks that settings written through ISetupBL persist to an XML settings file and that a fresh
 * Setup on the same path reads them back. Also checks how stored and predefined watch folders
 * interact, and that the server flag seen through the business layer depends on the licence. Each
 * test builds SetupBL.CreateObject from a Setup, a SetupDMFactory and a SetupDM, and it can then
 * inspect that SetupDM to see what the business layer put into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BLCommon;
using DM;
using Xunit;

namespace BL.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Each call returns a new file name in the temp folder, so tests never share a settings
        /// file; every test deletes its file in finally.
        /// </summary>
        internal static string NewSettingsPath()
        {
            return Path.Combine(Path.GetTempPath(), "setup_" + Guid.NewGuid().ToString("N") + ".xml");
        }

        [Fact]
        public void SettingsSetThroughSetupBLAreReadBackByANewSetup()
        {
            string path = NewSettingsPath();
            try
            {
                SetupDM setup_dm = new SetupDM();
                ISetupBL setup_bl = SetupBL.CreateObject(new Setup(path), new SetupDMFactory(), setup_dm);
                List<FolderInfo> folders = new List<FolderInfo>
                {
                    new FolderInfo("A", "/data/a/", 2, new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc)),
                    new FolderInfo { Name = "B", Path = "/data/b/" },
                };
                SetupSection section = new SetupSection("Client");
                setup_bl.SetWindowLeft("Main", 10);
                setup_bl.SetWindowTop("Main", 20);
                setup_bl.SetWindowHeight("Main", 300);
                setup_bl.SetWindowWidth("Main", 400);
                setup_bl.SetWindowMaximized("Main", true);
                setup_bl.SetDoseDrawing(2);
                setup_bl.SetROIsVisible(false);
                setup_bl.SetIsServer(true);
                setup_bl.SetDoNotShowDbProblemWindow(true);
                setup_bl.SetFoldersToWatch(folders);
                // This stores a second list under the "Client" section through the underlying
                // Setup. The read-back below shows that it is kept apart from the default list,
                // which still holds both folders.
                setup_bl.Setup.SetFoldersToWatch(section, new List<FolderInfo> { folders[1] });

                // This new Setup shares no object with setup_bl, so the values below can only come
                // from the file.
                Setup setup = new Setup(path);
                Assert.Equal(new[] { 10, 20, 300, 400 }, new[] { setup.GetWindowLeft("Main"), setup.GetWindowTop("Main"), setup.GetWindowHeight("Main"), setup.GetWindowWidth("Main") });
                Assert.True(setup.GetWindowMaximized("Main"));
                // A window that was never written reads as not maximized.
                Assert.False(setup.GetWindowMaximized("Other"));
                Assert.Equal(2, setup.GetDoseDrawing());
                Assert.False(setup.GetROIsVisible());
                Assert.True(setup.GetIsServer());
                Assert.True(setup.GetDoNotShowDbProblemWindow());
                // Here the call returns 0 and hands back a list equal to the two folders written,
                // in the same order.
                Assert.Equal(0, setup.GetFoldersToWatch(out IList<FolderInfo> stored));
                Assert.Equal(folders, stored);
                Assert.Equal(new[] { folders[1] }, setup.GetFoldersToWatch(section));
                // No connection string was ever set, so it reads back null and a new SetupBL
                // reports none defined.
                Assert.Null(setup.GetDbConnectionString());
                Assert.False(SetupBL.CreateObject(setup, new SetupDMFactory(), new SetupDM()).DbConnectionStringDefined());
                // The folders given to SetFoldersToWatch also reach the SetupDM passed at
                // creation, in order, with the first one marked Locked.
                Assert.Equal(new[] { "/data/a/", "/data/b/" }, setup_dm.FoldersToWatch.FoldersList.Select(folder => folder.Path));
                Assert.Equal(LockedState.Locked, setup_dm.FoldersToWatch.FoldersList[0].LockedState);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PredefinedFoldersWinOverStoredOnes()
        {
            string path = NewSettingsPath();
            try
            {
                ISetupBL setup_bl = SetupBL.CreateObject(new Setup(path), new SetupDMFactory(), new SetupDM());
                setup_bl.SetFoldersToWatch(new List<FolderInfo> { new FolderInfo { Name = "Stored", Path = "/stored/" } });
                // Every stored LockedState of "0" is rewritten to "x", and a new SetupBL reading
                // that file then yields an empty folder list instead of the one stored folder.
                File.WriteAllText(path, File.ReadAllText(path).Replace("LockedState=\"0\"", "LockedState=\"x\""));
                Assert.Empty(SetupBL.CreateObject(new Setup(path), new SetupDMFactory(), new SetupDM()).GetFoldersToWatch().FoldersList);
                // Predefined folders set on the original setup_bl take over: the list to watch now
                // holds only the predefined path, named Folder0 in the DM list.
                setup_bl.SetPredefinedFoldersToWatch(new[] { "/predefined/" });

                Assert.True(setup_bl.IsPredefinedFolderToWatch());
                Assert.Equal(new[] { "/predefined/" }, setup_bl.GetFoldersInfoToWatch().Select(folder => folder.Path));
                Assert.Equal("Folder0", setup_bl.GetFoldersToWatch().FoldersList.Single().Name);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ServerModeStaysOffWhileTheRefusedLicenceDoesNotAllowIt()
        {
            string path = NewSettingsPath();
            try
            {
                SetupDM setup_dm = new SetupDM();
                ISetupBL setup_bl = SetupBL.CreateObject(new Setup(path), new SetupDMFactory(), setup_dm);
                LicenseBL license_bl = new LicenseBL(new QuickLicenseManager());
                // The licence calls below read and write this SetupDM, the same one given to
                // setup_bl.
                license_bl.InitializeSetupDM(setup_dm);
                setup_bl.SetIsServer(true);

                Assert.True(setup_bl.Setup.GetIsServer());
                // The flag is stored in the settings, yet the business layer reports it as off
                // while the licence is not valid. This manager reports a server connection
                // problem, and a key it refuses leaves LicenseExpiresIn at -1.
                Assert.False(setup_bl.GetIsServer());
                Assert.False(license_bl.IsLicenseValid(setup_dm));
                Assert.Contains("server connection problem", license_bl.GetLicenseLogString(setup_dm));
                Assert.False(license_bl.SetLicenseKey("KEY-1", setup_dm));
                Assert.Contains("invalid key", license_bl.GetLicenseLogString(setup_dm));
                Assert.Equal(-1, setup_dm.LicenseExpiresIn);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
