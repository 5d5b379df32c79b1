/*
 * Maintains an Entity Framework index of parsed DICOM RT objects. The Process methods write an
 * object's patient, series, frame of reference and type-specific rows, and the delete methods
 * remove files, objects and their links. References to objects not yet stored are kept as stub
 * rows keyed by SOP instance UID. A Process method moves those references onto the real object
 * when it arrives, and deleting a referenced plan, image or structure set turns the incoming links
 * back into stubs. An object is deleted by BeforeObjectDelete, then removing and saving its row,
 * then AfterObjectDelete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using BLCommon;
using DM;
using Log;
using Pop;
using Usuals;

namespace BL
{
    /// <summary>
    /// Holds no state of its own. Callers pass in the context and own its lifetime, so every change
    /// made here lands in whatever unit of work that context represents. Many helpers call
    /// SaveChanges themselves, so work done before a failure may already be persisted.
    /// </summary>
    public static class DatabaseBLCommon
    {
        /// <summary>
        /// Runs after the object row has been removed and saved, as DeleteFilesAndObjects does. The
        /// series and the patient are each deleted only when no other DbObject points at them. The
        /// deleted object's own ID is passed as the exclusion, so the answer does not depend on
        /// whether its row is still visible. Example: objects 10 and 11 share series 3. Deleting 10
        /// leaves 11 referencing series 3, so the series stays. Unlike BeforeObjectDelete, null
        /// arguments throw here.
        /// </summary>
        public static void AfterObjectDelete(
            DbObject _db_object,
            rtmedes_dbEntities _context)
        {
            if (_db_object == null || _context == null)
            {
                throw new NullReferenceException();
            }
            if (_db_object.SeriesID != null)
            {
                // The nullable comparison keeps the rule explicit: only a definite false deletes.
                if (IsSeriesReferenced(_db_object.SeriesID.Value, _context, _db_object.ID) == (bool?)false)
                {
                    DeleteSeries(_db_object.SeriesID.Value, _context);
                }
            }

            if (_db_object.PatientID != null)
            {
                if (IsPatientReferenced(_db_object.PatientID.Value, _context, _db_object.ID) == (bool?)false)
                {
                    DeletePatient(_db_object.PatientID.Value, _context);
                }
            }
        }

        /// <summary>
        /// Must run while the object's type-specific row (DbImage, DbPlan or DbDose) still exists,
        /// because the FOR ID is read from that row. First DeleteReferences unlinks the object or
        /// turns its links into stubs, according to its type. Then the frame of reference used by
        /// an image, plan or dose is removed if no other image, plan or dose uses it. Null
        /// arguments make this a silent no-op rather than an exception.
        /// </summary>
        public static void BeforeObjectDelete(
            DbObject _db_object,
            rtmedes_dbEntities _context)
        {
            if (_db_object == null || _context == null)
            {
                return;
            }
            DeleteReferences(_db_object, _context);

            // Structure sets and RT images are stored without a FOR (InsertStructureSet and
            // InsertRTImage set none), so only these three types get the FOR cleanup.
            if (IsImage(_db_object.Modality) || IsPlan(_db_object.Modality) || IsDose(_db_object.Modality))
            {
                long? for_id = null;
                if (IsImage(_db_object.Modality))
                {
                    for_id = GetImageFOR_ID(_db_object.ID, _context);
                }
                else if (IsPlan(_db_object.Modality))
                {
                    for_id = GetPlanFOR_ID(_db_object.ID, _context);
                }
                else if (IsDose(_db_object.Modality))
                {
                    for_id = GetDoseFOR_ID(_db_object.ID, _context);
                }

                // A missing type row, or an object stored without a FOR UID, yields null and
                // nothing is deleted.
                if (for_id != null)
                {
                    DeleteUnreferencedFOR(for_id.Value, _db_object.ID, _context);
                }
            }
        }

        /// <summary>
        /// Indexes a parsed dose for a DbObject that already has its ID. If the dose is not in the
        /// Good completeness state, nothing is written and both out IDs stay null. Otherwise
        /// patient, series and FOR are found or created in that order. InsertDose then writes the
        /// dose row and its plan links, using real plan rows where they exist and stubs otherwise.
        /// </summary>
        public static void ProcessDose(
            DbObject _db_object,
            IDose _dose,
            out long? _patient_id,
            out long? _series_id,
            rtmedes_dbEntities _context)
        {
            _patient_id = null;
            _series_id = null;
            if (_db_object == null || _context == null || _dose == null)
            {
                throw new NullReferenceException();
            }
            // Incomplete objects are skipped without error. Callers can recognise this case by a
            // null _patient_id, because GetOrCreatePatientID throws rather than return null.
            if (_dose.CompletenessStateInterface.CompletenessState != CompletenessStateType.Good)
            {
                return;
            }
            _patient_id = GetOrCreatePatientID(_dose.Patient, _context);
            _series_id = GetOrCreateSeriesID(_dose.Series, _context);
            // Unlike the patient lookup, a missing FOR or FOR UID gives null rather than an
            // exception, and the dose row is then stored with no FOR.
            long? _for_id = GetOrCreateFOR_ID(_dose.FOR, _context);
            InsertDose(_db_object.ID, _for_id, _dose, _context);
        }

        /// <summary>
        /// Follows the same flow as ProcessDose, then resolves an earlier stub. A structure set
        /// stored before this image points at a stub image carrying this image's SOP instance UID,
        /// and those links are moved onto the real image.
        /// </summary>
        public static void ProcessImage(
            DbObject _db_object,
            IImage _image,
            out long? _patient_id,
            out long? _series_id,
            rtmedes_dbEntities _context)
        {
            _patient_id = null;
            _series_id = null;
            if (_db_object == null || _context == null || _image == null)
            {
                throw new NullReferenceException();
            }
            if (_image.CompletenessStateInterface.CompletenessState != CompletenessStateType.Good)
            {
                return;
            }
            _patient_id = GetOrCreatePatientID(_image.Patient, _context);
            _series_id = GetOrCreateSeriesID(_image.Series, _context);
            long? _for_id = GetOrCreateFOR_ID(_image.FOR, _context);
            InsertImage(_db_object.ID, _for_id, _image, _context);
            // Looks up by this object's SOP instance UID, the same key GetOrCreateStubImage uses
            // when a structure set references an image that is not stored.
            long? _stub_image_id = GetStubImageID(_db_object.SOPInstanceUID, _context);
            if (_stub_image_id != null)
            {
                // ToList snapshots the structure-set IDs now. The query is deferred, so running it
                // after DeleteStubImage would see the state without the stub.
                List<long> strsets_ids =
                    GetStrsetsReferencingStubImage(_stub_image_id.Value, _context).ToList();
                DeleteStubImage(_stub_image_id.Value, _context);
                if (strsets_ids != null)
                {
                    // Example: structure sets 7 and 9 referenced stub image 40. After this loop
                    // the pairs are (7, this ID) and (9, this ID), and stub 40 is gone.
                    var pairs = new UniquePairs<long, long>();
                    foreach (long strset_id in strsets_ids)
                    {
                        pairs.AddPair(strset_id, _db_object.ID);
                    }
                    InsertStrSetRefImageReferences(pairs, _context);
                }
            }
            // InsertStrSetRefImageReferences only adds rows, so this save is what persists the
            // moved references.
            _context.SaveChanges();
        }

        /// <summary>
        /// Follows the same flow as ProcessDose; InsertPlan also writes beams, application setups
        /// and the link to the plan's structure set. Afterwards, any stub plan with this plan's SOP
        /// instance UID is resolved. Doses and RT images that referenced the stub are linked to
        /// this plan and to its real beams, and then the stub is removed.
        /// </summary>
        public static void ProcessPlan(
            DbObject _db_object,
            IPlan _plan,
            out long? _patient_id,
            out long? _series_id,
            rtmedes_dbEntities _context)
        {
            _patient_id = null;
            _series_id = null;
            if (_db_object == null || _plan == null || _context == null)
            {
                throw new NullReferenceException();
            }
            if (_plan.CompletenessStateInterface.CompletenessState != CompletenessStateType.Good)
            {
                return;
            }
            _patient_id = GetOrCreatePatientID(_plan.Patient, _context);
            _series_id = GetOrCreateSeriesID(_plan.Series, _context);
            long? _for_id = GetOrCreateFOR_ID(_plan.FOR, _context);
            InsertPlan(_db_object.ID, _for_id, _plan, _context);

            // find references to the plan (dose)
            long? _stub_plan_id = GetStubPlanID(_db_object.SOPInstanceUID, _context);
            if (_stub_plan_id != null)
            {
                // Both ID lists are materialised before the stub plan is deleted, for the same
                // reason as in ProcessImage.
                IEnumerable<long> dose_ids = GetDoseIDsReferencingStubPlan(_stub_plan_id.Value, _context).ToList();
                IEnumerable<long> rtimage_ids = GetRTImageIDsReferencingStubPlan(_stub_plan_id.Value, _context).ToList();
                // Beam relations are built before DeleteStubPlan because they read beam numbers
                // through the stub plan's stub beams. InsertPlan has already saved this plan's
                // DbBeam rows, so those numbers can be matched to real beams.
                CreateDoseToBeamRelations(_stub_plan_id.Value, _db_object.ID, dose_ids, _context);
                CreateRTImageToBeamRelations(_stub_plan_id.Value, _db_object.ID, rtimage_ids, _context);

                DeleteStubPlan(_stub_plan_id.Value, _context);

                if (dose_ids != null)
                {
                    // Plan-level links are added after the stub is gone. Each insert saves on its
                    // own.
                    foreach (long dose_object_id in dose_ids)
                    {
                        InsertDoseToPlanRelation(dose_object_id, _db_object.ID, _context);
                    }
                }

                if (rtimage_ids != null)
                {
                    foreach (long rtimage_id in rtimage_ids)
                    {
                        InsertRTImageToPlanRelation(rtimage_id, _db_object.ID, _context);
                    }
                }
            }
        }

        /// <summary>
        /// Indexes an RT image with patient and series only, with no FOR. InsertRTImage then writes
        /// the row and its link to the referenced plan and beam, real or stub. The same
        /// completeness gate as the other Process methods leaves both out IDs null when it skips.
        /// </summary>
        public static void ProcessRTImage(
            DbObject _db_object,
            IRTImage _rtimage,
            out long? _patient_id,
            out long? _series_id,
            rtmedes_dbEntities _context)
        {
            _patient_id = null;
            _series_id = null;
            if (_rtimage.CompletenessStateInterface.CompletenessState != CompletenessStateType.Good)
            {
                return;
            }
            _patient_id = GetOrCreatePatientID(_rtimage.Patient, _context);
            _series_id = GetOrCreateSeriesID(_rtimage.Series, _context);
            InsertRTImage(_db_object.ID, _rtimage, _context);
        }

        /// <summary>
        /// Writes patient, series and the structure-set row with its image links. Plans stored
        /// earlier point at a stub structure set with this object's SOP instance UID. Their IDs are
        /// captured, the stub is deleted, and each plan is linked to the real structure set. The
        /// null check comes before the out parameters are set, which C# allows because that path
        /// exits by throwing.
        /// </summary>
        public static void ProcessStructureSet(
            DbObject _db_object,
            IStructureSet _structure_set,
            out long? _patient_id,
            out long? _series_id,
            rtmedes_dbEntities _context)
        {
            if (_db_object == null || _structure_set == null || _context == null)
            {
                throw new NullReferenceException();
            }
            _patient_id = null;
            _series_id = null;
            if (_structure_set.CompletenessStateInterface.CompletenessState != CompletenessStateType.Good)
            {
                return;
            }
            _patient_id = GetOrCreatePatientID(_structure_set.Patient, _context);
            _series_id = GetOrCreateSeriesID(_structure_set.Series, _context);
            InsertStructureSet(_db_object.ID, _structure_set, _context);

            // Captured with ToList before DeleteStubStructureSet, which removes the stub rows this
            // query filters through.
            IEnumerable<long> plan_ids =
                GetPlanIDsReferencingStubStructureSet(_db_object.SOPInstanceUID, _context).ToList();
            DeleteStubStructureSet(_db_object.SOPInstanceUID, _context);

            if (plan_ids != null)
            {
                foreach (long plan_id in plan_ids)
                {
                    // The context comes first in this helper's parameters. It only adds the row
                    // and does not save.
                    InsertPlanToStrSetRelation(_context, plan_id, _db_object.ID);
                }
            }
        }

        #region Helpers

        /// <summary>
        /// For each dose that referenced the stub plan, collects the numbers of the stub beams it
        /// was linked to under that stub plan. It then links the dose to the complete plan's beams
        /// with those numbers. Example: dose 12 was linked to stub beams 1 and 3 of stub plan 5,
        /// and the complete plan is 20. Dose 12 gets DbDoseBeam rows for plan 20's beams 1 and 3,
        /// and none for a number the plan lacks.
        /// </summary>
        private static void CreateDoseToBeamRelations(
            long stub_plan_id,
            long complete_plan_id,
            IEnumerable<long> dose_ids,
            rtmedes_dbEntities _context)
        {
            if (dose_ids == null || _context == null)
            {
                throw new NullReferenceException();
            }

            foreach (long dose_id in dose_ids)
            {
                // This query is deferred. It is enumerated inside InsertDoseToBeamsRelation, while
                // the stub rows still exist.
                IEnumerable<int> beam_numbers = _context.DbDoseStubBeams
                    .Where(dose_stub_beam =>
                        dose_stub_beam.DoseID == dose_id && dose_stub_beam.StubBeam.StubPlan.ID == stub_plan_id)
                    .Select(dose_stub_beam => dose_stub_beam.StubBeam.Number.Value);
                InsertDoseToBeamsRelation(dose_id, complete_plan_id, beam_numbers, _context);
            }
        }

        /// <summary>
        /// RT image counterpart of CreateDoseToBeamRelations. Stub links for an RT image are
        /// created with at most one stub beam per stub plan (see InsertRTImage and
        /// DeleteRTImageToPlanRelations), so only the first matching stub beam is used. An image
        /// with no stub beam gets no beam link here, though ProcessPlan still gives it a plan link.
        /// </summary>
        private static void CreateRTImageToBeamRelations(
            long stub_plan_id,
            long complete_plan_id,
            IEnumerable<long> rtimage_ids,
            rtmedes_dbEntities _context)
        {
            if (rtimage_ids == null || _context == null)
            {
                throw new NullReferenceException();
            }

            foreach (long rtimage_id in rtimage_ids)
            {
                //selecting stub plan beam, that references the stub plan ID
                var rtimage_stub_beams = _context.DbRTImageStubBeams
                    .Where(rtimage_stub_beam =>
                        rtimage_stub_beam.RTImageID == rtimage_id &&
                        rtimage_stub_beam.StubBeam.StubPlan.ID == stub_plan_id)
                    .Select(rtimage_stub_beam => rtimage_stub_beam.StubBeam);
                //selecting single stub beam number
                var rtiamge_stub_beam = rtimage_stub_beams.FirstOrDefault();
                // Number is nullable on the stub beam and is unwrapped here.
                if (rtiamge_stub_beam != null)
                {
                    InsertRTImageToBeamsRelation(
                        rtimage_id, complete_plan_id, rtiamge_stub_beam.Number.Value, _context);
                }
            }
        }

        /// <summary>
        /// Finds every file whose root folder path equals the given path and groups the files by
        /// owning object and that object's modality. Each group is passed to _remove_record as the
        /// object ID and its file IDs. Groups are ordered descending with ModalityNameComparer, so
        /// the callback sees object types in that order. This can matter because deleting one type
        /// rewrites links held by others. No deletion happens here, and the method returns true
        /// whenever it does not throw.
        /// </summary>
        public static bool DeleteFilesAndObjectsByRootFolder(string _root_folder,
            rtmedes_dbEntities _context,
            Action<long?, IList<long>> _remove_record)
        {
            if (_root_folder == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var value_list =
                (from file in _context.DbFiles
                    join folder in _context.DbFolders on file.RootFolderID equals folder.ID
                    where folder.Path == _root_folder
                    select file)
                .GroupBy(item => new { object_id = item.ObjectId, modality = item.Object.Modality })
                .ToList().OrderByDescending(g => g.Key.modality, new ModalityNameComparer())
                .Select(g => new { g.Key.object_id, file_ids = g.Select(item => item.ID).ToList() })
                .Where(x => x.file_ids != null);

            foreach (var value in value_list)
            {
                _remove_record(value.object_id, value.file_ids);
            }
            return true;
        }

        /// <summary>
        /// Deletes the file rows listed in the record. The owning object is deleted only if it has
        /// no files left, with BeforeObjectDelete and AfterObjectDelete around that removal.
        /// Example: object 8 has files 1, 2 and 3, and the record lists 1 and 2. File 3 remains,
        /// the object query finds nothing, and the method returns after removing two files.
        /// </summary>
        public static void
            DeleteFilesAndObjects(UselessRecordElement _useless_record, rtmedes_dbEntities _context)
        {
            // Turns off automatic change detection on the context passed in. Nothing here turns it
            // back on, so later work on this context relies on the explicit DetectChanges calls
            // before saving.
            _context.Configuration.AutoDetectChangesEnabled = false;

            _context.DbFiles.RemoveRange(_context.DbFiles.Where(x => _useless_record.FileIDs.Contains(x.ID)));
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();

            // Files.Count == 0 is evaluated after the file deletions have been saved, so it
            // reflects only the remaining files.
            var object_record =
                _context.DbObjects.Where(obj => obj.ID == _useless_record.ObjectID && obj.Files.Count == 0)
                    .FirstOrDefault();
            if (object_record == null)
            {
                return;
            }
            // The order matters. References and the FOR are cleaned while the object and its type
            // row still exist. The patient and series check runs only after the object row is
            // gone.
            BeforeObjectDelete(object_record, _context);
            _context.DbObjects.Remove(object_record);
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
            AfterObjectDelete(object_record, _context);
        }

        /// <summary>
        /// Removes the folder row whose Path equals the record's path, but only when exactly one
        /// row has that path. No match or duplicate paths return false and change nothing.
        /// </summary>
        public static bool DeleteFolder(UselessFolderRecordElement _folder, rtmedes_dbEntities _context)
        {
            var folder_record =
                _context.DbFolders.Where(record => record.Path == _folder.FolderInfo.Path);
            var db_folder = folder_record.FirstOrDefault();
            if (db_folder != null && folder_record.Count() == 1)
            {
                _context.DbFolders.Remove(db_folder);
                _context.SaveChanges();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Forwards the folder to the caller-supplied removal action and reports true. Its effect
        /// depends entirely on that action.
        /// </summary>
        public static bool DeleteFolder(FolderInfo _folder, Action<FolderInfo> _remove_folder_record)
        {
            _remove_folder_record(_folder);
            return true;
        }

        /// <summary>
        /// Removes the FOR row with this ID and saves. An unknown ID removes nothing.
        /// </summary>
        private static void DeleteFOR(long _for_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var FORs_to_delete = _context.DbFORs.Where(for_record => for_record.ID == _for_id);
            _context.DbFORs.RemoveRange(FORs_to_delete);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Removes dose-to-beam links that touch the object from either side: links to beams of a
        /// plan being deleted, or links of a dose being deleted. With no matching rows it returns
        /// without calling SaveChanges.
        /// </summary>
        private static void DeleteDoseBeamsRelations(long _object_to_be_deleted_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var dose_to_beams = _context.DbDoseBeams
                .Where(dose_beam => dose_beam.Beam.PlanObjectID == _object_to_be_deleted_id || dose_beam.DoseID == _object_to_be_deleted_id);
            if (dose_to_beams.Any() == false)
            {
                return;
            }
            _context.DbDoseBeams.RemoveRange(dose_to_beams);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Removes dose-plan links on either side of the object. When a plan is deleted, each
        /// linked dose is re-pointed at a stub plan carrying the plan's SOP instance UID, with stub
        /// beams for the beam numbers it was linked to, so ProcessPlan can rebuild the link later.
        /// When a dose is deleted, every collected ID equals its own, so no stubs are made. Beam
        /// numbers are read from DbDoseBeams, which is why this runs before
        /// DeleteDoseBeamsRelations.
        /// </summary>
        private static void DeleteDoseToPlanRelations(DbObject _db_object, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var dose_to_plans = _context.DbDosePlans
                .Where(dose_to_plan => dose_to_plan.DoseID == _db_object.ID || dose_to_plan.PlanID == _db_object.ID);
            // The dose IDs are materialised before the links are removed, because the deferred
            // query would find nothing afterwards.
            List<long> doses_ids = dose_to_plans
                .Select(dose_to_plan => dose_to_plan.DoseID)
                .Distinct()
                .ToList();

            _context.DbDosePlans.RemoveRange(dose_to_plans);
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();

            // create stub relation
            foreach (long dose_id in doses_ids)
            {
                if (dose_id != _db_object.ID)
                {
                    // The stub is the same for every dose in this loop. The first call creates and
                    // saves it, and later calls find it by UID.
                    long? stub_plan_id = GetOrCreateStubPlanID(_db_object.SOPInstanceUID, _context);
                    InsertDoseToStubPlanRelation(dose_id, stub_plan_id.Value, _context);
                    // Example: dose 12 was linked to beams 1 and 2 of the deleted plan. Stub beams
                    // with numbers 1 and 2 under the stub plan are found or created, and dose 12
                    // is linked to both.
                    IEnumerable<int> beam_numbers = GetDosePlanBeamNumbers(dose_id, _db_object.ID, _context);
                    IReadOnlyCollection<long> stub_beam_ids = GetOrCreateStubBeams(
                        stub_plan_object_id: stub_plan_id.Value,
                        _beam_numbers: beam_numbers,
                        _context: _context);
                    InsertDoseToStubBeamsRelation(dose_id, stub_beam_ids, _context);
                }
            }
        }

        /// <summary>
        /// Dispatches on the object type derived from the modality string. Structure sets turn
        /// their plans' links into stub structure-set links and drop image links. Images re-point
        /// referencing structure sets to stub images. Doses and RT images drop their plan and beam
        /// links, plus stub plans and stub beams no one else uses. Plans drop their structure-set
        /// links and turn dose and RT image links into stub-plan links. Any other type has nothing
        /// to clean.
        /// </summary>
        private static void DeleteReferences(DbObject _object_record_to_be_deleted, rtmedes_dbEntities _context)
        {
            switch (_object_record_to_be_deleted.Modality.GetObjectType())
            {
                case ObjectType.Structure:
                    DeletePlanToStrSetRelations(_object_record_to_be_deleted, _context);
                    DeleteStrSetRefImages(_object_record_to_be_deleted, _context);
                    DeleteStrSetRefStubImages(_object_record_to_be_deleted, _context);
                    break;

                case ObjectType.Image:
                    DeleteStrSetRefImages(_object_record_to_be_deleted, _context);
                    break;

                case ObjectType.Dose:
                    DeleteDoseToPlanRelations(_object_record_to_be_deleted, _context);
                    DeleteDoseBeamsRelations(_object_record_to_be_deleted.ID, _context);
                    // Stub plans and stub beams are cleaned after the real links. Only those that
                    // no other dose and no RT image uses are removed.
                    DeleteStubPlansReferencedOnlyByDose(_object_record_to_be_deleted.ID, _context);
                    DeleteStubBeamsReferencedOnlyByDose(_object_record_to_be_deleted.ID, _context);
                    break;

                case ObjectType.Plan:
                    DeletePlanToStrSetRelations(_object_record_to_be_deleted, _context);
                    DeletePlanToStubStrSetRelations(_object_record_to_be_deleted, _context);
                    // The ...ToPlanRelations call runs before the matching ...BeamsRelations call
                    // because it reads beam numbers from the link rows that the second call
                    // removes.
                    DeleteDoseToPlanRelations(_object_record_to_be_deleted, _context);
                    DeleteDoseBeamsRelations(_object_record_to_be_deleted.ID, _context);
                    DeleteRTImageToPlanRelations(_object_record_to_be_deleted, _context);
                    DeleteRTImageBeamsRelations(_object_record_to_be_deleted.ID, _context);
                    break;

                case ObjectType.RTImage:
                    DeleteRTImageToPlanRelations(_object_record_to_be_deleted, _context);
                    DeleteRTImageBeamsRelations(_object_record_to_be_deleted.ID, _context);
                    DeleteStubPlansReferencedOnlyByRTImage(_object_record_to_be_deleted.ID, _context);
                    DeleteStubBeamsReferencedOnlyByRTImage(_object_record_to_be_deleted.ID, _context);
                    break;
            }
        }

        /// <summary>
        /// RT image counterpart of DeleteDoseBeamsRelations. It removes RT-image-to-beam links for
        /// a deleted plan's beams or for a deleted RT image, and saves only if any exist.
        /// </summary>
        private static void DeleteRTImageBeamsRelations(long _object_to_be_deleted_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var rtimage_to_beams = _context.DbRTImageBeams
                .Where(rtimage_beam =>
                    rtimage_beam.Beam.PlanObjectID == _object_to_be_deleted_id || rtimage_beam.RTImageID == _object_to_be_deleted_id);
            if (rtimage_to_beams.Any() == false)
            {
                return;
            }
            _context.DbRTImageBeams.RemoveRange(rtimage_to_beams);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// RT image counterpart of DeleteDoseToPlanRelations. When a plan is deleted, each RT image
        /// linked to it gets a stub-plan link. If it was also linked to one of the plan's beams, it
        /// gets a single stub beam with that beam's number.
        /// </summary>
        private static void DeleteRTImageToPlanRelations(DbObject _db_object, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var rtimage_to_plans = _context.DbRTImagePlans
                .Where(rtimage_to_plan =>
                    rtimage_to_plan.RTImageID == _db_object.ID || rtimage_to_plan.PlanID == _db_object.ID);
            List<long> rtimage_ids = rtimage_to_plans
                .Select(rtimage_to_plan => rtimage_to_plan.RTImageID)
                .Distinct()
                .ToList();

            _context.DbRTImagePlans.RemoveRange(rtimage_to_plans);
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();

            // create stub relation
            foreach (long rtimage_id in rtimage_ids)
            {
                if (rtimage_id != _db_object.ID)
                {
                    long? stub_plan_id = GetOrCreateStubPlanID(_db_object.SOPInstanceUID, _context);
                    InsertRTImageToStubPlanRelation(rtimage_id, stub_plan_id.Value, _context);
                    // Null when the RT image had a plan link but no beam link. In that case only
                    // the stub-plan link is made.
                    var beam_number = GetRTImagePlanBeamNumber(rtimage_id, _db_object.ID, _context);
                    if (beam_number != null)
                    {
                        long stub_beam_id = GetOrCreateSingleStubBeam(
                            stub_plan_object_id: stub_plan_id.Value,
                            _beam_number: beam_number.Value,
                            _context: _context);
                        InsertRTImageToStubBeamsRelation(rtimage_id, stub_beam_id, _context);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the series row by ID and saves. It is called only from AfterObjectDelete once no
        /// other object uses the series.
        /// </summary>
        private static void DeleteSeries(long _series_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var series_to_delete = _context.DbSeries.Where(series => series.ID == _series_id);
            _context.DbSeries.RemoveRange(series_to_delete);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Removes the stub image and saves. ProcessImage calls this once the real image has
        /// arrived to replace it.
        /// </summary>
        private static void DeleteStubImage(long _stub_image_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var stub_images_to_delete =
                _context.DbStubImages.Where(stub_image_record => stub_image_record.ID == _stub_image_id);
            _context.DbStubImages.RemoveRange(stub_images_to_delete);
            _context.SaveChanges();
        }

        /// <summary>
        /// Removes the stub plan and saves. ProcessPlan calls this after moving the stub's dose and
        /// RT image links onto the complete plan.
        /// </summary>
        private static void DeleteStubPlan(long _stub_plan_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var stub_plans_to_delete =
                _context.DbStubPlans.Where(stub_plan_record => stub_plan_record.ID == _stub_plan_id);
            _context.DbStubPlans.RemoveRange(stub_plans_to_delete);
            _context.SaveChanges();
        }

        /// <summary>
        /// The selected IDs are structure-set IDs. When an image is
        /// deleted, each structure set that referenced it is re-pointed to a stub image carrying
        /// the image's SOP instance UID. When a structure set is deleted, its own ID is skipped.
        /// </summary>
        private static void DeleteStrSetRefImages(DbObject _db_object, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            // Matches links on either side. For a deleted structure set these are its own links;
            // for a deleted image they are the links of every structure set pointing at it.
            var strset_ref_imgs = _context.DbStrSetRefImages
                .Where(strset_ref_img => strset_ref_img.StructureSetID == _db_object.ID
                                         || strset_ref_img.ImageID == _db_object.ID);
            List<long> strset_ids = strset_ref_imgs
                .Select(strset_ref_img => strset_ref_img.StructureSetID)
                .Distinct()
                .ToList();
            // The removals stay pending and are written by the next SaveChanges on the context,
            // which may be the one inside GetOrCreateStubImage.
            _context.DbStrSetRefImages.RemoveRange(strset_ref_imgs);

            UniquePairs<long, long> pairs = new UniquePairs<long, long>();
            // create stub relation
            foreach (long strset_id in strset_ids)
            {
                if (strset_id != _db_object.ID)
                {
                    // Called once per structure set, but it returns the same stub after the first
                    // call, since the stub is keyed by the image's SOP instance UID.
                    long? stub_image_id = GetOrCreateStubImage(_db_object.SOPInstanceUID, _context);
                    if (stub_image_id != null)
                    {
                        pairs.AddPair(strset_id, stub_image_id.Value);
                    }
                }
            }
            // Only adds the stub links. A later save on the context persists them together with
            // the removals above.
            InsertStrSetRefStubImageReferences(pairs, _context);
        }

        /// <summary>
        /// When a structure set is deleted, removes its links to stub images and deletes each stub
        /// image whose only link is this structure set. Example: stub 40 is linked from sets 7 and
        /// 9, and stub 41 from set 7 only. Deleting set 7 removes both of its links and stub 41,
        /// while stub 40 stays for set 9. Nothing is saved here.
        /// </summary>
        private static void DeleteStrSetRefStubImages(DbObject _db_object, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var strset_ref_stub_imgs =
                _context.DbStrSetRefStubImages.Where(
                    strset_ref_stub_img => strset_ref_stub_img.StructureSetID == _db_object.ID).ToList();
            // The count includes the link being removed, so a count of 1 means this structure set
            // is the stub's sole user.
            var stub_images_to_delete = strset_ref_stub_imgs.Where(
                    strset_ref_stub_img => strset_ref_stub_img.StubImage.StrSetRefStubImages.Count() == 1)
                .Select(strset_ref_stub_img => strset_ref_stub_img.StubImage).ToList();
            _context.DbStrSetRefStubImages.RemoveRange(strset_ref_stub_imgs);
            _context.DbStubImages.RemoveRange(stub_images_to_delete);
        }

        /// <summary>
        /// Removes the given stub beams and saves. The argument may be a deferred query, which
        /// RemoveRange enumerates.
        /// </summary>
        private static void DeleteStubBeams(
            IEnumerable<DbStubBeam> _stub_beams,
            rtmedes_dbEntities _context)
        {
            if (_stub_beams == null || _context == null)
            {
                throw new NullReferenceException();
            }
            _context.DbStubBeams.RemoveRange(_stub_beams);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Deletes stub beams that this dose used and nothing else uses. The set arithmetic is
        /// built as deferred queries: beams linked to this dose, minus those also linked to another
        /// dose, minus those linked to any RT image. Example: dose 5 links stub beams A and B, dose
        /// 6 links B, and an RT image links A. The first difference leaves {A}, and the RT image
        /// check removes A, so nothing is deleted. Without that RT image, A would be deleted.
        /// </summary>
        private static void DeleteStubBeamsReferencedOnlyByDose(long _dose_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            IQueryable<DbStubBeam> stub_beams = _context.DbDoseStubBeams
                .Where(record => record.DoseID == _dose_object_id)
                .Select(record => record.StubBeam);

            // Joins every dose-to-stub-beam link back onto this dose's stub beams and keeps the
            // ones belonging to a different dose.
            var stub_beams_not_referenced_by_current_dose = _context.DbDoseStubBeams
                .Join(stub_beams, record => record.StubBeamID, stub_beam => stub_beam.ID,
                    (record, stub_beam) => new {record, stub_beam})
                .Where(x => x.record.DoseID != _dose_object_id)
                .Select(x => x.record.StubBeam)
                .Distinct();

            var except_result = stub_beams.Except(stub_beams_not_referenced_by_current_dose);

            // get all correct stub beams that are referenced by RTImage
            var stub_beams_not_referenced_by_doses =
                GetIntersectedStubBeamsReferencedByRTImages(except_result, _context);

            // get stub beams which are only referenced by doses
            var stub_beams_to_delete = except_result.Except(stub_beams_not_referenced_by_doses);

            DeleteStubBeams(stub_beams_to_delete, _context);
        }

        /// <summary>
        /// Mirror of DeleteStubBeamsReferencedOnlyByDose. A stub beam is deleted only if this RT
        /// image is its sole RT image user and no dose links it.
        /// </summary>
        private static void DeleteStubBeamsReferencedOnlyByRTImage(long _rtimage_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            IQueryable<DbStubBeam> stub_beams = _context.DbRTImageStubBeams
                .Where(record => record.RTImageID == _rtimage_object_id).Select(record => record.StubBeam);

            var stub_beams_not_referenced_by_current_rtimage = _context.DbRTImageStubBeams
                .Join(stub_beams, record => record.StubBeamID, stub_beam => stub_beam.ID,
                    (record, stub_beam) => new {record, stub_beam})
                .Where(x => x.record.RTImageID != _rtimage_object_id)
                .Select(x => x.record.StubBeam)
                .Distinct();

            var except_result = stub_beams.Except(stub_beams_not_referenced_by_current_rtimage);

            // get all correct stub beams that are referenced by Doses
            var stub_beams_not_referenced_by_rtimages =
                GetIntersectedStubBeamsReferencedByDoses(except_result, _context);

            // get stub beams which are only referenced by rtimages
            var stub_beams_to_delete = except_result.Except(stub_beams_not_referenced_by_rtimages);

            DeleteStubBeams(stub_beams_to_delete, _context);
        }

        /// <summary>
        /// Applies the same set logic as DeleteStubBeamsReferencedOnlyByDose to stub plans. A stub
        /// plan is deleted only when this dose is its sole dose user and no RT image links it.
        /// </summary>
        private static void DeleteStubPlansReferencedOnlyByDose(long _dose_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            IQueryable<DbStubPlan> stub_plans = _context.DbDoseStubPlans
                .Where(record => record.DoseID == _dose_object_id).Select(record => record.StubPlan);

            var stub_plans_not_referenced_by_current_dose = _context.DbDoseStubPlans
                .Join(stub_plans, record => record.StubPlanID, stub_plan => stub_plan.ID,
                    (record, stub_plan) => new {record, stub_plan})
                .Where(x => x.record.DoseID != _dose_object_id)
                .Select(x => x.record.StubPlan)
                .Distinct();

            var except_result = stub_plans.Except(stub_plans_not_referenced_by_current_dose);

            // get all correct stub plans that are referenced by RTImage
            var stub_plans_not_referenced_by_doses =
                GetIntersectedStubPlansReferencedByRTImages(except_result, _context);

            // get stub plans which are only referenced by doses
            var stub_plans_to_delete = except_result.Except(stub_plans_not_referenced_by_doses);

            DeleteStubPlans(stub_plans_to_delete, _context);
        }

        /// <summary>
        /// Mirror of DeleteStubPlansReferencedOnlyByDose for RT images. Stub plans still linked to
        /// another RT image or to any dose survive.
        /// </summary>
        private static void DeleteStubPlansReferencedOnlyByRTImage(long _rtimage_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            IQueryable<DbStubPlan> stub_plans = _context.DbRTImageStubPlans
                .Where(record => record.RTImageID == _rtimage_object_id).Select(record => record.StubPlan);

            var stub_plans_not_referenced_by_current_image = _context.DbRTImageStubPlans
                .Join(stub_plans, record => record.StubPlanID, stub_plan => stub_plan.ID,
                    (record, stub_plan) => new {record, stub_plan})
                .Where(x => x.record.RTImageID != _rtimage_object_id)
                .Select(x => x.record.StubPlan)
                .Distinct();

            var except_result = stub_plans.Except(stub_plans_not_referenced_by_current_image);

            // get all correct stub plans that are referenced by Doses
            var stub_plans_not_referenced_by_rtimages =
                GetIntersectedStubPlansReferencedByDoses(except_result, _context);

            // get stub plans which are only referenced by rtimages
            var stub_plans_to_delete = except_result.Except(stub_plans_not_referenced_by_rtimages);

            DeleteStubPlans(stub_plans_to_delete, _context);
        }

        /// <summary>
        /// Removes every stub structure set with the given SOP instance UID and saves. Because it
        /// saves, any other pending removals or additions on the context are written at the same
        /// time.
        /// </summary>
        private static void DeleteStubStructureSet(string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var stub_strsets_to_delete = _context.DbStubStrSets
                .Where(stub_strset => stub_strset.SOPInstanceUID == _sop_instance_uid);
            _context.DbStubStrSets.RemoveRange(stub_strsets_to_delete);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Removes the patient row by ID and saves. It is called only from AfterObjectDelete once
        /// no other object uses the patient.
        /// </summary>
        private static void DeletePatient(long _patient_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var patients_to_delete = _context.DbPatients.Where(patient => patient.ID == _patient_id);
            _context.DbPatients.RemoveRange(patients_to_delete);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Removes plan-to-structure-set links on either side of the object. For a deleted
        /// structure set, each plan that used it gets a link to a stub structure set with the set's
        /// SOP instance UID, so ProcessStructureSet can restore the link later. For a deleted plan,
        /// its own ID is skipped. The removals and new links are written by the next save on the
        /// context.
        /// </summary>
        private static void DeletePlanToStrSetRelations(DbObject _db_object, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var plan_to_strset_records_to_delete = _context.DbPlanStrSets
                .Where(plan_to_streset => plan_to_streset.StructureSetID == _db_object.ID
                                          || plan_to_streset.PlanID == _db_object.ID);
            var record_plan_ids = plan_to_strset_records_to_delete
                .Select(plan_to_streset => plan_to_streset.PlanID)
                .Distinct().ToList();
            _context.DbPlanStrSets.RemoveRange(plan_to_strset_records_to_delete);

            // create stub relation
            foreach (long plan_id in record_plan_ids)
            {
                if (plan_id != _db_object.ID)
                {
                    long? stub_strset_id = GetOrCreateStubStructureSetID(_db_object.SOPInstanceUID, _context);
                    InsertPlanToStubStrectureSetRelation(plan_id, stub_strset_id.Value, _context);
                }
            }
        }

        /// <summary>
        /// When a plan is deleted, removes its links to stub structure sets and deletes the stub if
        /// no other plan links it. stub_strset_ids may hold several IDs, but only the UID of the
        /// first link's stub is passed to DeleteStubStructureSet.
        /// </summary>
        private static void DeletePlanToStubStrSetRelations(DbObject _plan_object, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var plan_to_strset_records_to_delete = _context.DbPlanStubStrSets
                .Where(plan_to_stub_streset => plan_to_stub_streset.PlanID == _plan_object.ID);
            if (plan_to_strset_records_to_delete.Any() == false)
            {
                return;
            }
            var old_sop_instance_uid = plan_to_strset_records_to_delete.FirstOrDefault()?.StubStrSet?.SOPInstanceUID;
            var stub_strset_ids = plan_to_strset_records_to_delete
                .Select(plan_to_stub_streset => plan_to_stub_streset.StubStructureSetID)
                .Distinct()
                .ToList();
            _context.DbPlanStubStrSets.RemoveRange(plan_to_strset_records_to_delete);
            // Runs in the database, where the removed rows still exist until saved. The PlanID
            // filter is therefore what excludes this plan's own links.
            if (_context.DbPlanStubStrSets.Where(
                    plan_to_stub_streset => stub_strset_ids.Contains(plan_to_stub_streset.StubStructureSetID)
                                            && plan_to_stub_streset.PlanID != _plan_object.ID).Any() == false)
            {
                DeleteStubStructureSet(old_sop_instance_uid, _context);
            }
        }

        /// <summary>
        /// Removes the given stub plans and saves. The argument may be a deferred query, which
        /// RemoveRange enumerates.
        /// </summary>
        private static void DeleteStubPlans(
            IEnumerable<DbStubPlan> _stub_plans,
            rtmedes_dbEntities _context)
        {
            if (_stub_plans == null || _context == null)
            {
                throw new NullReferenceException();
            }
            _context.DbStubPlans.RemoveRange(_stub_plans);

            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Deletes the FOR only when the reference check gives an explicit false. The object being
        /// deleted is excluded from that check.
        /// </summary>
        private static void DeleteUnreferencedFOR(long for_id, long _object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            bool? for_referenced_by_another_object = IsFORReferencedByAnotherObject(for_id, _object_id, _context);
            if (for_referenced_by_another_object == false)
            {
                DeleteFOR(for_id, _context);
            }
        }

        /// <summary>
        /// Reads the FOR ID from this object's dose row. The result is null when the object has no
        /// dose row or the row has no FOR. GetImageFOR_ID and GetPlanFOR_ID do the same for their
        /// tables.
        /// </summary>
        private static long? GetDoseFOR_ID(long _dose_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            long? for_id = null;
            DbDose dose_record = _context.DbDoses.Where(dose => dose.ObjectID == _dose_object_id).FirstOrDefault();
            if (dose_record != null)
            {
                for_id = dose_record.FORID;
            }
            return for_id;
        }

        /// <summary>
        /// Returns a deferred query of dose object IDs linked to the stub plan. Callers materialise
        /// it before deleting the stub.
        /// </summary>
        private static IEnumerable<long> GetDoseIDsReferencingStubPlan(
            long _stub_plan_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbDoseStubPlans
                .Where(dose_to_stub_plan => dose_to_stub_plan.StubPlan.ID == _stub_plan_id)
                .Select(dose_to_stub_plan => dose_to_stub_plan.DoseID);
        }

        /// <summary>
        /// Returns a deferred query of the numbers of the plan's beams that this dose is linked to.
        /// Beam numbers are nullable in the table and are unwrapped here.
        /// </summary>
        private static IEnumerable<int> GetDosePlanBeamNumbers(
            long _dose_object_id, long _plan_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbDoseBeams
                .Where(dose_beam =>
                    dose_beam.DoseID == _dose_object_id && dose_beam.Beam.PlanObjectID == _plan_object_id)
                .Select(dose_beam => dose_beam.Beam.Number.Value);
        }

        private static long? GetImageFOR_ID(long _image_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            long? for_id = null;
            DbImage image_record = _context.DbImages.Where(image => image.ObjectID == _image_object_id).FirstOrDefault();
            if (image_record != null)
            {
                for_id = image_record.FORID;
            }
            return for_id;
        }

        /// <summary>
        /// Returns those of the given stub beams that at least one dose links to, each once. It is
        /// used to keep stub beams that doses still need when an RT image's stub beams are cleaned
        /// up.
        /// </summary>
        private static IEnumerable<DbStubBeam> GetIntersectedStubBeamsReferencedByDoses(
            IEnumerable<DbStubBeam> _stub_beams, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbDoseStubBeams
                .Join(_stub_beams,
                    dose_stub_beam => dose_stub_beam.StubBeamID,
                    stub_beam => stub_beam.ID, (dose_stub_beam, stub_beam) => dose_stub_beam.StubBeam)
                .Distinct();
        }

        /// <summary>
        /// Returns those of the given stub beams that at least one RT image links to, each once. It
        /// is used to keep them when a dose's stub beams are cleaned up.
        /// </summary>
        private static IEnumerable<DbStubBeam> GetIntersectedStubBeamsReferencedByRTImages(
            IEnumerable<DbStubBeam> _stub_beams, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbRTImageStubBeams
                .Join(_stub_beams,
                    rtimage_stub_beam => rtimage_stub_beam.StubBeamID,
                    stub_beam => stub_beam.ID, (rtimage_stub_beam, stub_beam) => rtimage_stub_beam.StubBeam)
                .Distinct();
        }

        /// <summary>
        /// Returns those of the given stub plans that at least one dose links to.
        /// DeleteStubPlansReferencedOnlyByRTImage subtracts them from its delete set.
        /// </summary>
        private static IEnumerable<DbStubPlan> GetIntersectedStubPlansReferencedByDoses(
            IEnumerable<DbStubPlan> _stub_plans, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbDoseStubPlans
                .Join(_stub_plans,
                    dose_stub_plan => dose_stub_plan.StubPlanID,
                    stub_plan => stub_plan.ID, (dose_stub_plan, stub_plan) => dose_stub_plan.StubPlan)
                .Distinct();
        }

        /// <summary>
        /// Returns those of the given stub plans that at least one RT image links to.
        /// DeleteStubPlansReferencedOnlyByDose subtracts them from its delete set.
        /// </summary>
        private static IEnumerable<DbStubPlan> GetIntersectedStubPlansReferencedByRTImages(
            IEnumerable<DbStubPlan> _stub_plans, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbRTImageStubPlans
                .Join(_stub_plans,
                    rtimage_stub_plan => rtimage_stub_plan.StubPlanID,
                    stub_plan => stub_plan.ID, (rtimage_stub_plan, stub_plan) => rtimage_stub_plan.StubPlan)
                .Distinct();
        }

        /// <summary>
        /// Finds the FOR row by Frame of Reference UID, or creates and saves one so its generated
        /// ID can be returned. A null input, null context or null UID returns null instead of
        /// throwing, and objects without a FOR are then stored with FORID null.
        /// </summary>
        private static long? GetOrCreateFOR_ID(IFrameOfReference _for, rtmedes_dbEntities _context)
        {
            if (_for == null || _context == null)
            {
                return null;
            }
            long? for_id = null;
            var for_uid = _for.FrameOfReferenceUID;
            if (for_uid == null)
            {
                return null;
            }
            var for_check =
                _context.DbFORs.Where(FOR => FOR.FrameOfReferenceUID == for_uid).FirstOrDefault();
            if (for_check == null)
            {
                var new_for = new DbFOR { FrameOfReferenceUID = for_uid };
                _context.DbFORs.Add(new_for);
                _context.SaveChanges();
                for_id = new_for.ID;
            }
            else
            {
                for_id = for_check.ID;
            }
            return for_id;
        }

        /// <summary>
        /// Matches a patient on both full name and person ID, so a record with the same ID but a
        /// different name creates a second patient row. Birthdate is set only when the row is
        /// created. A null patient throws, unlike the series and FOR lookups.
        /// </summary>
        private static long? GetOrCreatePatientID(IPatient _patient, rtmedes_dbEntities _context)
        {
            if (_patient == null || _context == null)
            {
                throw new NullReferenceException();
            }
            long? id = null;
            var patient_record =
                _context.DbPatients.Where(
                    patient => patient.PatientFullName == _patient.Name && patient.PersonID == _patient.ID)
                    .FirstOrDefault();
            if (patient_record == null)
            {
                var patient = new DbPatient
                {
                    PatientFullName = _patient.Name,
                    PersonID = _patient.ID,
                    Birthdate = _patient.BirthDateTime
                };
                _context.DbPatients.Add(patient);
                _context.SaveChanges();
                id = patient.ID;
            }
            else
            {
                id = patient_record.ID;
            }
            return id;
        }

        /// <summary>
        /// Finds or creates the series keyed by _series.Name, which becomes both SeriesInstanceUID
        /// and Name on a new row. A null series or null Name returns null. Number, description and
        /// date are taken only when the row is created.
        /// </summary>
        private static long? GetOrCreateSeriesID(ISeries _series, rtmedes_dbEntities _context)
        {
            if (_series == null || _context == null)
            {
                return null;
            }
            string series_uid = _series.Name;
            long? id = null;
            long? series_number = _series.SeriesNumber.HasValue ? _series.SeriesNumber.Value : (long?)null;
            string description = _series.Description;
            string name = _series.Name;
            var series_date_time = _series.SeriesDateTime;
            if (series_uid == null)
            {
                return null;
            }
            var series_check =
                _context.DbSeries.Where(series => series.SeriesInstanceUID == series_uid)
                    .FirstOrDefault();
            if (series_check == null)
            {
                var new_series = new DbSeries
                {
                    SeriesInstanceUID = series_uid,
                    SeriesNumber = series_number,
                    Description = description,
                    Name = name,
                    SeriesDateTime = series_date_time
                };
                _context.DbSeries.Add(new_series);
                _context.SaveChanges();
                id = new_series.ID;
            }
            else
            {
                id = series_check.ID;
            }
            return id;
        }

        /// <summary>
        /// A stub beam is identified by its stub plan and beam number. An existing one is reused;
        /// otherwise a new one is added and saved so its generated ID can be returned.
        /// </summary>
        private static long GetOrCreateSingleStubBeam(long stub_plan_object_id, int _beam_number,
            rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var stub_beam =
                _context.DbStubBeams
                    .Where(record => record.StubPlanObjectID == stub_plan_object_id && record.Number == _beam_number)
                    .FirstOrDefault();

            if (stub_beam == null)
            {
                stub_beam = new DbStubBeam
                {
                    Number = _beam_number,
                    StubPlanObjectID = stub_plan_object_id
                };
                _context.DbStubBeams.Add(stub_beam);
                _context.ChangeTracker.DetectChanges();
                _context.SaveChanges();
            }
            return stub_beam.ID;
        }

        /// <summary>
        /// Returns one ID per input number, in input order. A number that repeats gives the same ID
        /// again, because the first call saved the stub beam. Empty input gives an empty list.
        /// </summary>
        private static IReadOnlyCollection<long> GetOrCreateStubBeams(
            long stub_plan_object_id,
            IEnumerable<int> _beam_numbers,
            rtmedes_dbEntities _context)
        {
            if (_beam_numbers == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var stub_beam_ids = new List<long>();
            foreach (int beam_number in _beam_numbers)
            {
                long stub_beam_id = GetOrCreateSingleStubBeam(
                    stub_plan_object_id,
                    beam_number,
                    _context);
                stub_beam_ids.Add(stub_beam_id);
            }
            return stub_beam_ids;
        }

        /// <summary>
        /// Returns the stub image for the SOP instance UID, creating and saving one when absent.
        /// The UID is the key ProcessImage later uses to find and replace it.
        /// </summary>
        private static long? GetOrCreateStubImage(string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            if (_sop_instance_uid == null || _context == null)
            {
                throw new NullReferenceException();
            }
            long? stub_image_id = GetStubImageID(_sop_instance_uid, _context);
            if (stub_image_id == null)
            {
                var stub_image_record = new DbStubImage { SOPInstanceUID = _sop_instance_uid };
                _context.DbStubImages.Add(stub_image_record);
                _context.ChangeTracker.DetectChanges();
                _context.SaveChanges();
                stub_image_id = stub_image_record.ID;
            }
            return stub_image_id;
        }

        /// <summary>
        /// Returns the stub structure set for the UID, creating and saving one when absent.
        /// ProcessStructureSet uses the same UID to replace it with the real set.
        /// </summary>
        private static long? GetOrCreateStubStructureSetID(string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            if (_sop_instance_uid == null || _context == null)
            {
                throw new NullReferenceException();
            }
            long? id = null;
            var stub_strset_record =
                _context.DbStubStrSets.Where(stub_strset => stub_strset.SOPInstanceUID == _sop_instance_uid)
                    .FirstOrDefault();
            if (stub_strset_record == null)
            {
                var stub_strset_db = new DbStubStrSet { SOPInstanceUID = _sop_instance_uid };
                _context.DbStubStrSets.Add(stub_strset_db);
                _context.ChangeTracker.DetectChanges();
                _context.SaveChanges();
                id = stub_strset_db.ID;
            }
            else
            {
                id = stub_strset_record.ID;
            }
            return id;
        }

        /// <summary>
        /// Returns the stub plan for the UID, creating and saving one when absent. ProcessPlan
        /// finds it by the same UID when the real plan arrives.
        /// </summary>
        private static long? GetOrCreateStubPlanID(string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            if (_sop_instance_uid == null || _context == null)
            {
                throw new NullReferenceException();
            }
            long? stub_plan_id = GetStubPlanID(_sop_instance_uid, _context);
            if (stub_plan_id == null)
            {
                var stub_plan_record = new DbStubPlan { SOPInstanceUID = _sop_instance_uid };
                _context.DbStubPlans.Add(stub_plan_record);
                _context.ChangeTracker.DetectChanges();
                _context.SaveChanges();
                stub_plan_id = stub_plan_record.ID;
            }
            return stub_plan_id;
        }

        private static long? GetPlanFOR_ID(long _plan_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            long? for_id = null;
            DbPlan plan_record = _context.DbPlans.Where(plan => plan.ObjectID == _plan_object_id).FirstOrDefault();
            if (plan_record != null)
            {
                for_id = plan_record.FORID;
            }
            return for_id;
        }

        /// <summary>
        /// Returns a deferred query of plans linked to any stub structure set with this UID,
        /// reached through the stub's navigation property.
        /// </summary>
        private static IEnumerable<long> GetPlanIDsReferencingStubStructureSet(
            string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            if (_sop_instance_uid == null || _context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbPlanStubStrSets
                .Where(plan_to_stub_strset => plan_to_stub_strset.StubStrSet.SOPInstanceUID == _sop_instance_uid)
                .Select(plan_to_stub_strset => plan_to_stub_strset.PlanID);
        }

        /// <summary>
        /// Returns a deferred query of RT image object IDs linked to the stub plan. ProcessPlan
        /// materialises it before deleting the stub.
        /// </summary>
        private static IEnumerable<long> GetRTImageIDsReferencingStubPlan(
            long _stub_plan_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbRTImageStubPlans
                .Where(rtimage_to_stub_plan => rtimage_to_stub_plan.StubPlan.ID == _stub_plan_id)
                .Select(rtimage_to_stub_plan => rtimage_to_stub_plan.RTImageID);
        }

        /// <summary>
        /// Returns the number of the first of this plan's beams that the RT image is linked to, or
        /// null when there is no such link or the beam has no number.
        /// </summary>
        private static int? GetRTImagePlanBeamNumber(
            long _rtimage_object_id, long _plan_object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var beam_record = _context.DbRTImageBeams
                .Where(rtimage_beam =>
                    rtimage_beam.RTImageID == _rtimage_object_id && rtimage_beam.Beam.PlanObjectID == _plan_object_id)
                .Select(rtimage_beam => rtimage_beam.Beam)
                .FirstOrDefault();
            return beam_record != null ? beam_record.Number : default(int?);
        }

        /// <summary>
        /// Returns the distinct structure-set IDs linked to the stub image, as a deferred query.
        /// </summary>
        private static IEnumerable<long> GetStrsetsReferencingStubImage(long _stub_image_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbStrSetRefStubImages
                .Where(strset_ref_stub_img => strset_ref_stub_img.StubImageID == _stub_image_id)
                .Select(strset_ref_stub_img => strset_ref_stub_img.StructureSetID).Distinct();
        }

        /// <summary>
        /// Returns the stub image ID for the UID, or null when none exists. Null arguments throw.
        /// </summary>
        private static long? GetStubImageID(string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            if (_sop_instance_uid == null || _context == null)
            {
                throw new NullReferenceException();
            }
            long? id = null;
            DbStubImage image_record =
                _context.DbStubImages.Where(stub_image => stub_image.SOPInstanceUID == _sop_instance_uid)
                    .FirstOrDefault();
            if (image_record != null)
            {
                id = image_record.ID;
            }
            return id;
        }

        /// <summary>
        /// Returns the stub plan ID for the UID, or null when none exists. Null arguments throw.
        /// </summary>
        private static long? GetStubPlanID(string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            if (_sop_instance_uid == null || _context == null)
            {
                throw new NullReferenceException();
            }
            long? stub_plan_id = null;
            DbStubPlan stub_plan_record =
                _context.DbStubPlans.Where(stub_plan => stub_plan.SOPInstanceUID == _sop_instance_uid)
                    .FirstOrDefault();
            if (stub_plan_record != null)
            {
                stub_plan_id = stub_plan_record.ID;
            }
            return stub_plan_id;
        }

        /// <summary>
        /// Adds one application-setup row per setup for the plan but does not save. InsertPlan
        /// saves after adding the beams and setups together.
        /// </summary>
        private static void InsertApplicationSetups(IEnumerable<IApplicationSetup> _application_setups,
            long _plan_object_ID, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var application_setup_records = new List<DbApplicationSetup>();
            foreach (IApplicationSetup appl_setup in _application_setups)
            {
                var appl_setup_record = new DbApplicationSetup
                {
                    PlanObjectID = _plan_object_ID,
                    ApplicationSetupName = appl_setup.ApplicationSetupName,
                    ApplicationSetupNumber = appl_setup.ApplicationSetupNumber,
                    ApplicationSetupType = appl_setup.ApplicationSetupType
                };
                application_setup_records.Add(appl_setup_record);
            }
            _context.DbApplicationSetups.AddRange(application_setup_records);
        }

        /// <summary>
        /// Adds one row per beam, with enum fields stored as ints. The number comes from the beam
        /// itself rather than the dictionary key. Nothing is saved here.
        /// </summary>
        private static void InsertBeams(
            IReadOnlyDictionary<int, IBeam> _beams, long _plan_object_ID, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var beam_records = new List<DbBeam>();
            foreach (KeyValuePair<int, IBeam> kvp_beam in _beams)
            {
                IBeam beam = kvp_beam.Value;
                var beam_record = new DbBeam
                {
                    PlanObjectID = _plan_object_ID,
                    BeamTechniqueType = (int)beam.BeamTechnique,
                    DicomBeamType = (int)beam.BeamType,
                    Number = beam.BeamNumber,
                    RadiationType = (int)beam.RadiationType,
                    Description = beam.BeamDescription,
                    Name = beam.BeamName
                };
                beam_records.Add(beam_record);
            }
            _context.DbBeams.AddRange(beam_records);
        }

        /// <summary>
        /// Saves the dose row, then links it to every referenced plan. A plan already stored gets a
        /// dose-plan link plus links to its beams whose numbers appear in _dose.BeamNumbers. An
        /// unknown plan UID gets a stub plan and stub beams for those numbers, which ProcessPlan
        /// converts later. Example: the dose references plan UID P with beams 1 and 2, and P is not
        /// stored. The result is stub plan P, stub beams numbered 1 and 2, one dose-to-stub-plan
        /// link and two dose-to-stub-beam links.
        /// </summary>
        private static void InsertDose(
            long _object_ID, long? _for_id, IDose _dose, rtmedes_dbEntities _context)
        {
            if (_dose == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var dose_record = new DbDose
            {
                ObjectID = _object_ID,
                FORID = _for_id,
                OrientationColumnX = _dose.OrientationColumn.X,
                OrientationColumnY = _dose.OrientationColumn.Y,
                OrientationColumnZ = _dose.OrientationColumn.Z,
                Columns = _dose.Colums,
                CreationDateTime = _dose.CreationDateTime,
                DoseComment = _dose.DoseComment,
                DoseGridScaling = _dose.DoseGridScaling,
                DoseSummationType = (int)_dose.DoseSummationType,
                DoseType = _dose.DoseType,
                PixelSpacingColumn = _dose.PixelSpacingColumn,
                PixelSpacingRow = _dose.PixelSpacingRow,
                PositionX = _dose.Position.X,
                PositionY = _dose.Position.Y,
                PositionZ = _dose.Position.Z,
                Rows = _dose.Rows,
                Units = (int)_dose.Units,
                NumberOfFrames = _dose.NumberOfFrames
            };
            _context.DbDoses.Add(dose_record);
            _context.SaveChanges();

            // The same beam-number list is applied to every referenced plan.
            foreach (string referenced_plan_uid in _dose.ReferencedPlanUIDs)
            {
                long? complete_plan_id = GetPlanObjectId(referenced_plan_uid, _context);
                if (complete_plan_id != null)
                {
                    InsertDoseToPlanRelation(_object_ID, complete_plan_id.Value, _context);
                    InsertDoseToBeamsRelation(_object_ID, complete_plan_id.Value, _dose.BeamNumbers, _context);
                }
                else
                {
                    long? stub_plan_id = GetOrCreateStubPlanID(referenced_plan_uid, _context);
                    InsertDoseToStubPlanRelation(_object_ID, stub_plan_id.Value, _context);
                    IReadOnlyCollection<long> stub_beam_ids = GetOrCreateStubBeams(
                        stub_plan_object_id: stub_plan_id.Value,
                        _beam_numbers: _dose.BeamNumbers,
                        _context: _context);
                    InsertDoseToStubBeamsRelation(_object_ID, stub_beam_ids, _context);
                }
            }
        }

        /// <summary>
        /// Returns the object ID of a stored plan with this SOP instance UID, or null. The Any
        /// check comes first because FirstOrDefault on a non-nullable long gives 0, not null, when
        /// nothing matches.
        /// </summary>
        private static long? GetPlanObjectId(string _sop_instance_uid, rtmedes_dbEntities _context)
        {
            var plan_object_ids = _context.DbPlans
                .Where(plan => plan.Object.SOPInstanceUID == _sop_instance_uid)
                .Select(plan => plan.ObjectID);
            if (plan_object_ids.Any())
            {
                return plan_object_ids.FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Joins the plan's beams with the requested numbers, adds one dose-beam link per match,
        /// then saves. Numbers with no matching beam produce nothing, and a number listed twice
        /// produces two links to that beam.
        /// </summary>
        private static void InsertDoseToBeamsRelation(
            long _dose_ID, long _plan_ID, IEnumerable<int> _beam_numbers, rtmedes_dbEntities _context)
        {
            if (_beam_numbers == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var beam_ids = _context.DbBeams
                .Where(beam => beam.PlanObjectID == _plan_ID)
                .Join(_beam_numbers, beam => beam.Number, beam_num => beam_num,
                    (beam, beam_num) => beam.ID);
            // AsEnumerable runs the ID query first, and the entities are then built in memory,
            // because LINQ to Entities cannot construct entity instances inside a query.
            var db_dose_beams = beam_ids.AsEnumerable().Select(beam_id => new DbDoseBeam { DoseID = _dose_ID, BeamID = beam_id });
            _context.DbDoseBeams.AddRange(db_dose_beams);
            _context.SaveChanges();
        }

        /// <summary>
        /// Adds and saves a single dose-plan link row.
        /// </summary>
        private static void InsertDoseToPlanRelation(long _dose_ID, long _plan_ID, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var dose_plan_record = new DbDosePlan { PlanID = _plan_ID, DoseID = _dose_ID };
            _context.DbDosePlans.Add(dose_plan_record);
            _context.SaveChanges();
        }

        /// <summary>
        /// Adds one dose-to-stub-beam link per ID and saves. An empty collection adds nothing.
        /// </summary>
        private static void InsertDoseToStubBeamsRelation(
            long dose_object_id, IReadOnlyCollection<long> _stub_beam_ids, rtmedes_dbEntities _context)
        {
            if (_stub_beam_ids == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var db_dose_stub_beams = new List<DbDoseStubBeam>();
            foreach (long stub_beam_id in _stub_beam_ids)
            {
                DbDoseStubBeam db_dose_stub_beam =
                    new DbDoseStubBeam { DoseID = dose_object_id, StubBeamID = stub_beam_id };
                db_dose_stub_beams.Add(db_dose_stub_beam);
            }
            _context.DbDoseStubBeams.AddRange(db_dose_stub_beams);
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Adds and saves a single dose-to-stub-plan link row.
        /// </summary>
        private static void InsertDoseToStubPlanRelation(long _dose_ID, long _stub_plan_ID, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var db_dose_stub_plan = new DbDoseStubPlan { DoseID = _dose_ID, StubPlanID = _stub_plan_ID };
            _context.DbDoseStubPlans.Add(db_dose_stub_plan);
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Writes the image geometry row and saves. Row spacing goes to PixelSpacingX and column
        /// spacing to PixelSpacingY.
        /// </summary>
        private static void InsertImage(
            long _object_ID, long? _for_id, IImage _image, rtmedes_dbEntities _context)
        {
            if (_image == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var image_record = new DbImage
            {
                ObjectID = _object_ID,
                FORID = _for_id,
                ColumnX = _image.OrientationColumn.X,
                ColumnY = _image.OrientationColumn.Y,
                ColumnZ = _image.OrientationColumn.Z,
                RowX = _image.OrientationRow.X,
                RowY = _image.OrientationRow.Y,
                RowZ = _image.OrientationRow.Z,
                CreationDateTime = _image.CreationDateTime,
                ImgColumns = _image.Colums,
                ImgRows = _image.Rows,
                PixelSpacingX = _image.PixelSpacingRow,
                PixelSpacingY = _image.PixelSpacingColumn,
                PositionX = _image.Position.X,
                PositionY = _image.Position.Y,
                PositionZ = _image.Position.Z,
                SliceLocation = _image.SliceLocation,
                SliceThickness = _image.SliceThickness
            };
            _context.DbImages.Add(image_record);
            _context.SaveChanges();
        }

        /// <summary>
        /// Saves the plan row first, then saves its beams and application setups together. If the
        /// plan names a structure set, the plan is linked to the stored structure set with that SOP
        /// instance UID. When none exists, it is linked to a stub structure set that
        /// ProcessStructureSet will later replace.
        /// </summary>
        private static void InsertPlan(
            long _object_ID, long? _for_id, IPlan _plan, rtmedes_dbEntities _context)
        {
            if (_plan == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var plan_record = new DbPlan
            {
                ObjectID = _object_ID,
                FORID = _for_id,
                ApprovalStatus = (int?)_plan.ApprovalModule?.ApprovalStatus,
                BrachyTreatmentType = (int)_plan.BrachyTreatmentType,
                CreationDateTime = _plan.CreationDateTime,
                Description = _plan.Description,
                Intent = _plan.PlanIntent,
                Label = _plan.Label,
                Name = _plan.Name,
                PlanDateTime = _plan.PlanDateTime,
                PlanType = (int)_plan.PlanType,
                ReviewDateTime = _plan.ApprovalModule?.ReviewDateTime,
                ReviewerName = _plan.ApprovalModule?.ReviewerName,
                ExternalSubtype = (int)_plan.ExternalSubtype
            };
            _context.DbPlans.Add(plan_record);
            _context.SaveChanges();

            // processing plan beams
            InsertBeams(_plan.Beams, _object_ID, _context);
            InsertApplicationSetups(_plan.ApplicationSetups, _object_ID, _context);
            _context.SaveChanges();

            if (_plan.StructureSetUID != null)
            {
                string sop_instance_uid = _plan.StructureSetUID;
                var strset_ids = _context.DbStructureSets
                    .Where(sset => sset.Object.SOPInstanceUID == sop_instance_uid)
                    .Select(sset => sset.ObjectID);
                // Any is checked first because FirstOrDefault on a non-nullable long would return
                // 0 rather than signal that nothing matched.
                if (strset_ids.Any())
                {
                    long strset_id = strset_ids.FirstOrDefault();
                    InsertPlanToStrSetRelation(_context, _object_ID, strset_id);
                }
                else
                {
                    long? stub_strset_id = GetOrCreateStubStructureSetID(sop_instance_uid, _context);
                    InsertPlanToStubStrectureSetRelation(_object_ID, stub_strset_id.Value, _context);
                }
                _context.SaveChanges();
            }
        }

        /// <summary>
        /// Adds the plan-to-structure-set link without saving. The caller's next SaveChanges
        /// persists it.
        /// </summary>
        private static void InsertPlanToStrSetRelation(rtmedes_dbEntities _context, long _plan_ID, long _strset_ID)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var planstrset_record = new DbPlanStrSet { PlanID = _plan_ID, StructureSetID = _strset_ID };
            _context.DbPlanStrSets.Add(planstrset_record);
        }

        /// <summary>
        /// Adds the plan-to-stub-structure-set link without saving. The caller's next SaveChanges
        /// persists it.
        /// </summary>
        private static void InsertPlanToStubStrectureSetRelation(
            long _plan_ID, long _stub_strset_ID, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var planstubstrset_record = new DbPlanStubStrSet
            { PlanID = _plan_ID, StubStructureSetID = _stub_strset_ID };
            _context.DbPlanStubStrSets.Add(planstubstrset_record);
        }

        /// <summary>
        /// Saves the RT image row, then links it to its referenced plan if it has one. A stored
        /// plan gets a plan link and, when the image carries a beam number the plan has, a beam
        /// link. An unknown plan UID gets a stub plan and, with a beam number, one stub beam. An
        /// image without a referenced plan UID gets no links.
        /// </summary>
        private static void InsertRTImage(
            long _object_ID, IRTImage _rtimage, rtmedes_dbEntities _context)
        {
            if (_rtimage == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var rtimage_record = new DbRTImage
            {
                ObjectID = _object_ID,
                CreationDateTime = _rtimage.CreationDateTime,
                IsocenterPositionX = _rtimage.IsocenterPositionX,
                IsocenterPositionY = _rtimage.IsocenterPositionY,
                IsocenterPositionZ = _rtimage.IsocenterPositionZ,
                RTImageDescription = _rtimage.RTImageDescription,
                RTImageLabel = _rtimage.RTImageLabel,
                RTImageType = _rtimage.RTImageType
            };
            _context.DbRTImages.Add(rtimage_record);
            _context.SaveChanges();

            // find referenced plan
            string referenced_plan_uid = _rtimage.ReferencedPlanUID;
            long? rt_plan_id = null;
            if (referenced_plan_uid != null)
            {
                rt_plan_id = GetPlanObjectId(referenced_plan_uid, _context);
                if (rt_plan_id != null)
                {
                    InsertRTImageToPlanRelation(_object_ID, rt_plan_id.Value, _context);

                    if (_rtimage.BeamNumber != null)
                    {
                        InsertRTImageToBeamsRelation(_object_ID, rt_plan_id.Value, _rtimage.BeamNumber.Value, _context);
                    }
                }
                else
                {
                    // create stub plan
                    long? stub_plan_id = GetOrCreateStubPlanID(referenced_plan_uid, _context);
                    InsertRTImageToStubPlanRelation(_object_ID, stub_plan_id.Value, _context);
                    if (_rtimage.BeamNumber != null)
                    {
                        long stub_beam_id = GetOrCreateSingleStubBeam(
                            stub_plan_object_id: stub_plan_id.Value,
                            _beam_number: _rtimage.BeamNumber.Value,
                            _context: _context);
                        InsertRTImageToStubBeamsRelation(_object_ID, stub_beam_id, _context);
                    }
                }
            }
        }

        /// <summary>
        /// Adds and saves a single RT-image-to-plan link row.
        /// </summary>
        private static void InsertRTImageToPlanRelation(
            long _rtimage_ID, long _plan_ID, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var rtimageplan_record = new DbRTImagePlan { PlanID = _plan_ID, RTImageID = _rtimage_ID };
            _context.DbRTImagePlans.Add(rtimageplan_record);
            _context.SaveChanges();
        }

        /// <summary>
        /// Links the RT image to the plan's beam with that number. If the plan has no such beam,
        /// nothing is added or saved.
        /// </summary>
        private static void InsertRTImageToBeamsRelation(
            long _rtimage_ID, long _plan_ID, int _beam_number, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            DbBeam beam_record =
                _context.DbBeams.Where(record => record.PlanObjectID == _plan_ID && record.Number == _beam_number)
                    .FirstOrDefault();
            if (beam_record == null)
            {
                return;
            }
            var rt_image_beam = new DbRTImageBeam { RTImageID = _rtimage_ID, BeamID = beam_record.ID };
            _context.DbRTImageBeams.Add(rt_image_beam);
            _context.SaveChanges();
        }

        /// <summary>
        /// Adds and saves one RT-image-to-stub-beam link. A null context returns quietly instead of
        /// throwing.
        /// </summary>
        private static void InsertRTImageToStubBeamsRelation(
            long _rtimage_object_id, long _stub_beam_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                return;
            }
            var rtimage_to_stub_beam_record = new DbRTImageStubBeam
            { RTImageID = _rtimage_object_id, StubBeamID = _stub_beam_id };
            _context.DbRTImageStubBeams.Add(rtimage_to_stub_beam_record);
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Adds and saves a single RT-image-to-stub-plan link row.
        /// </summary>
        private static void InsertRTImageToStubPlanRelation(
            long _rtimage_ID, long _stub_plan_ID, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var rtimage_to_stub_plan_record = new DbRTImageStubPlan
            { RTImageID = _rtimage_ID, StubPlanID = _stub_plan_ID };
            _context.DbRTImageStubPlans.Add(rtimage_to_stub_plan_record);
            _context.ChangeTracker.DetectChanges();
            _context.SaveChanges();
        }

        /// <summary>
        /// Adds one structure-set-to-image link per pair, with Item1 as the structure set and Item2
        /// as the image, without saving. Callers save afterwards.
        /// </summary>
        private static void InsertStrSetRefImageReferences(
            UniquePairs<long, long> _references, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var strset_ref_imgs = new List<DbStrSetRefImage>();
            foreach (var pair in _references)
            {
                var strset_ref_img_record = new DbStrSetRefImage { StructureSetID = pair.Item1, ImageID = pair.Item2 };
                strset_ref_imgs.Add(strset_ref_img_record);
            }
            _context.DbStrSetRefImages.AddRange(strset_ref_imgs);
        }

        /// <summary>
        /// Adds one structure-set-to-stub-image link per pair, with Item1 as the structure set and
        /// Item2 as the stub image, without saving. Callers save afterwards.
        /// </summary>
        private static void InsertStrSetRefStubImageReferences(
            UniquePairs<long, long> _references, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            var strset_ref_stub_imgs = new List<DbStrSetRefStubImage>();
            foreach (var pair in _references)
            {
                var strset_ref_stub_img_record = new DbStrSetRefStubImage
                { StructureSetID = pair.Item1, StubImageID = pair.Item2 };
                strset_ref_stub_imgs.Add(strset_ref_stub_img_record);
            }
            _context.DbStrSetRefStubImages.AddRange(strset_ref_stub_imgs);
        }

        /// <summary>
        /// Saves the structure-set row, then links it to each referenced contour image by the SOP
        /// instance UID in Item1. It uses the stored image when one exists; otherwise it uses a
        /// stub image created on demand, which ProcessImage will replace. Pairs are gathered before
        /// insertion, and both kinds of link are saved at the end.
        /// </summary>
        private static void InsertStructureSet(
            long _object_ID, IStructureSet _structure_set, rtmedes_dbEntities _context)
        {
            if (_structure_set == null || _context == null)
            {
                throw new NullReferenceException();
            }
            var strset_record = new DbStructureSet
            {
                ObjectID = _object_ID,
                CreationDateTime = _structure_set.CreationDateTime,
                StructureSetCreationDateTime = _structure_set.StructureSetDateTime,
                Description = _structure_set.Description,
                Name = _structure_set.Name
            };
            _context.DbStructureSets.Add(strset_record);
            _context.SaveChanges();

            var strset_ref_imgs = new UniquePairs<long, long>();
            var strset_ref_stub_imgs = new UniquePairs<long, long>();

            // find reference images
            foreach (var ref_image in _structure_set.ReferencedContourImages)
            {
                string image_sop_instance_uid = ref_image.Item1;
                var image_ids = _context.DbImages
                    .Where(image_record => image_record.Object.SOPInstanceUID == image_sop_instance_uid)
                    .Select(image_record => image_record.ObjectID);
                // Any is checked first because FirstOrDefault on a non-nullable long would return
                // 0 when no image matches.
                if (image_ids.Any())
                {
                    long ref_image_id = image_ids.FirstOrDefault();
                    strset_ref_imgs.AddPair(_object_ID, ref_image_id);
                }
                else
                {
                    long? ref_stub_image_id = GetOrCreateStubImage(image_sop_instance_uid, _context);
                    if (ref_stub_image_id != null)
                    {
                        strset_ref_stub_imgs.AddPair(_object_ID, ref_stub_image_id.Value);
                    }
                }
            }
            InsertStrSetRefImageReferences(strset_ref_imgs, _context);
            InsertStrSetRefStubImageReferences(strset_ref_stub_imgs, _context);
            _context.SaveChanges();
        }

        /// <summary>
        /// Classifies the modality string through GetObjectType. IsImage and IsPlan follow the same
        /// pattern.
        /// </summary>
        private static bool IsDose(string _modality)
        {
            return _modality.GetObjectType() == ObjectType.Dose;
        }

        /// <summary>
        /// Images are checked first, plans and doses only if no image matches. The object being deleted is
        /// excluded, so its own reference does not keep the FOR alive.
        /// </summary>
        private static bool? IsFORReferencedByAnotherObject(
            long _for_id, long _object_id, rtmedes_dbEntities _context)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            bool referenced_by_image =
                _context.DbImages.Where(image => image.FORID == _for_id && image.ObjectID != _object_id).Any();
            if (referenced_by_image == false)
            {
                // The plan and dose checks run as separate queries; the dose query runs only when
                // no plan uses the FOR.
                return _context.DbPlans.Where(plan => plan.FORID == _for_id && plan.ObjectID != _object_id).Any()
                    || _context.DbDoses.Where(dose => dose.FORID == _for_id && dose.ObjectID != _object_id).Any();
            }
            else
            {
                return referenced_by_image;
            }
        }

        private static bool IsImage(string _modality)
        {
            return _modality.GetObjectType() == ObjectType.Image;
        }

        private static bool IsPlan(string _modality)
        {
            return _modality.GetObjectType() == ObjectType.Plan;
        }

        /// <summary>
        /// Returns true when any object other than _deleted_object_id uses the series. The default
        /// of -1 is the exclusion used when no object is being deleted.
        /// </summary>
        private static bool? IsSeriesReferenced(
            long _series_id, rtmedes_dbEntities _context, long _deleted_object_id = -1)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbObjects.Where(
                obj => obj.SeriesID == _series_id && obj.ID != _deleted_object_id).Any();
        }

        /// <summary>
        /// Returns true when any object other than _deleted_object_id uses the patient.
        /// AfterObjectDelete passes the deleted object's ID.
        /// </summary>
        private static bool? IsPatientReferenced(
            long _patient_id, rtmedes_dbEntities _context, long _deleted_object_id = -1)
        {
            if (_context == null)
            {
                throw new NullReferenceException();
            }
            return _context.DbObjects.Where(
                obj => obj.PatientID == _patient_id && obj.ID != _deleted_object_id).Any();
        }

        /// <summary>
        /// Yields the v attribute of each descendant E element whose t attribute equals the tag and
        /// whose i attribute equals the index as decimal text. The query is lazy, so an element
        /// that matches t and i but lacks v throws only when it is reached.
        /// </summary>
        private static IEnumerable<string> GetXMLDicomValue(XElement _xml_element, string _dicom_tag, int _index)
        {
            return from x in _xml_element.Descendants("E")
                   where (string)x.Attribute("t") == _dicom_tag
                         && (string)x.Attribute("i") == _index.ToString()
                   select x.Attribute("v").Value;
        }

        #endregion
    }
}
