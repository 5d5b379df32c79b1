/*
 * Declares an agent that takes batches of file-system changes, exposes the populator it works
 * with, accepts a database service through a set-only property and raises an event when the
 * configured source changes. A scheduler contract pairs a set of changes with such an agent.
 */
using System;
using System.Collections.Generic;
using BLCommon;
using DM;
using Pop;

namespace BL {
    public interface IFileSystemChangeAgent {
        event EventHandler ConfiguredSourceChanged;
        IDataModelPopulator Populator {
            get;
        }
        IDatabaseBL DatabaseBL {
            set;
        }
        void ProcessChanges(ICollection<FileSystemChange> changes);
    }

    internal interface IFileSystemChangeScheduler {
        IFileSystemChanges Changes {
            get;
        }
        IFileSystemChangeAgent Agent {
            get;
        }
    }
}
