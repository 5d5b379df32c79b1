using System;
using System.Collections.Generic;
using System.IO;
using BLCommon;
using DM;
using Xunit;

namespace BL.Tests
{
    public class FoldersTests
    {
        /// <summary>
        /// A fixed UTC time keeps stored and compared folder entries equal.
        /// </summary>
        private static readonly DateTime mTime = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        private static ISetupBL CreateSetupBL(string _path, params FolderInfo[] _folders)
        {
            ISetupBL setup_bl = SetupBL.CreateObject(new Setup(_path), new SetupDMFactory(), new SetupDM());
            setup_bl.SetFoldersToWatch(new List<FolderInfo>(_folders));
            return setup_bl;
        }

        [Fact]
        public void ChangedListGivesItsDifferencesAndApplyStoresIt()
        {
            string path = SetupTests.NewSettingsPath();
            try
            {
                // The third argument is the locked state: 2 locked, 1 pending, 0 unlocked, as the
                // tests below use them.
                FolderInfo a = new FolderInfo("A", "/a/", 2, mTime);
                FolderInfo b = new FolderInfo("B", "/b/", 2, mTime);
                FolderInfo c = new FolderInfo("C", "/c/", 1, mTime);
                FoldersBL folders_bl = new FoldersBL(CreateSetupBL(path, a, b, c), null);
                FolderInfo renamed_a = a;
                renamed_a.Name = "A2";
                FolderInfo unlocked_b = b;
                unlocked_b.LockedState = 0;
                FolderInfo d = new FolderInfo("D", "/d/", 0, mTime);
                // wanted renames A, unlocks B, drops C and adds D.
                List<FolderInfo> wanted = new List<FolderInfo> { renamed_a, unlocked_b, d };

                FoldersState state = folders_bl.CheckFoldersToWatch(wanted, out List<FolderInfo> add, out List<FolderInfo> modify, out List<FolderInfo> remove, out List<FolderInfo> unlocked);
                Assert.Equal(FoldersState.CHANGED, state);
                Assert.Equal(new[] { d }, add);
                Assert.Equal(new[] { renamed_a, unlocked_b }, modify);
                Assert.Equal(new[] { c }, remove);
                // Only B counts as unlocked: its state went from 2 to 0.
                Assert.Equal(new[] { unlocked_b }, unlocked);

                folders_bl.ApplyFoldersToWatch(wanted, add, modify, remove);
                // A return of 0 means the folders were read from the stored settings.
                Assert.Equal(0, new Setup(path).GetFoldersToWatch(out IList<FolderInfo> stored));
                Assert.Equal(wanted, stored);
                // After applying, the same list shows no differences.
                Assert.Equal(FoldersState.UNCHANGED, folders_bl.CheckFoldersToWatch(wanted, out add, out modify, out remove, out unlocked));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PathsAreTrimmedAndEndWithASeparator()
        {
            // The first path carries spaces and no trailing separator.
            List<FolderInfo> folders = new List<FolderInfo> { new FolderInfo { Name = "A", Path = " /x/y " }, new FolderInfo { Name = "B", Path = "/x/y/" } };
            // Path formatting needs neither setup nor the second argument.
            FoldersBL folders_bl = new FoldersBL(null, null);

            // Unformatted paths cannot be applied.
            Assert.False(folders_bl.CanBeFoldersApplied(folders));
            folders_bl.FormatPaths(folders);
            // The path is trimmed and gets the platform separator. A path that already ends in "/"
            // is left as is.
            Assert.Equal("/x/y" + Path.DirectorySeparatorChar, folders[0].Path);
            Assert.Equal("/x/y/", folders[1].Path);
        }

        [Fact]
        public void PopulatedPendingFolderBecomesLocked()
        {
            string path = SetupTests.NewSettingsPath();
            try
            {
                ISetupBL setup_bl = CreateSetupBL(path, new FolderInfo { Name = "P", Path = "/p/", LockedState = 1 }, new FolderInfo { Name = "U", Path = "/u/" });
                FoldersBL folders_bl = new FoldersBL(setup_bl, null);

                Assert.True(folders_bl.IsFolderUnlocked("/u/"));
                Assert.False(folders_bl.IsFolderUnlocked("/p/"));
                // Populating a pending folder locks it (1 becomes 2) and stamps LockedSince.
                folders_bl.FolderIsPopulated("/p/");
                FolderInfo populated = setup_bl.GetFoldersInfoToWatch()[0];
                Assert.Equal(2, populated.LockedState);
                Assert.NotNull(populated.LockedSince);

                FolderInfo unlocked = populated;
                unlocked.LockedState = 0;
                // UpdateLockedSince keeps the time for a locked entry and clears it for an
                // unlocked one.
                List<FolderInfo> updated = folders_bl.UpdateLockedSince(new List<FolderInfo> { populated, unlocked });
                Assert.Equal(populated.LockedSince, updated[0].LockedSince);
                Assert.Null(updated[1].LockedSince);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
