/*
 * Reads DICOM files into a data model and takes them out again. LoadFile parses a file outside any
 * lock; then, under the object map's SyncRoot, AddDataset dispatches on Modality to a Load method.
 * Each Load method calls Begin to find or create the object by SOP instance UID, fills it, links
 * it to plans, series and structure sets (GetStub creates NotLoaded stubs for targets not read
 * yet) and calls Finish, which marks it Complete. Removal walks a file's objects: an object with
 * no source left is unloaded, and stubs and series nobody refers to are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLCommon;
using Dicom;
using DM;
using MathNet.Spatial.Euclidean;

namespace Pop
{
    /// <summary>
    /// Reads DICOM files into a data model. One instance may be used by several threads at once: a file is
    /// parsed outside any lock, then its objects are built and linked under the object map's lock.
    /// An object referred to before its own file is read is a stub (NotLoaded) that the file later fills.
    /// </summary>
    public class Loader : ILoader
    {
        public Loader()
        {
        }

        #region ILoader

        /// <summary>
        /// Reads every file under the folder, recursively; at most ProcessorCount / _file_paralel_divider files at once
        /// (at least one). Records each DICOM file read in the collector. Throws OperationCanceledException when cancelled.
        /// </summary>
        public void LoadDICOMFromFolder(IListedDirectory _directory, IDataModel _data_model, IAction _action, IObjectMap _object_map, CancellationToken _cancellation_token, IDatabaseBL _databaseBL, IGeneratorID _generator_id, IFilePathCollector _files_collector, ILoadingInformations _loading_informations, int _file_paralel_divider)
        {
            // Cancellation is checked before the folder test, so a cancelled run throws even for a
            // missing folder; a null directory or an empty or missing root is only logged.
            string root = _directory?.RootDirectory;
            _cancellation_token.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                Logger.Info("Folder not found: " + root);
                return;
            }

            // AttributesToSkip = 0 also lists hidden and system files, which the default options
            // skip; folders that cannot be read are passed over instead of throwing.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            // The list is built before loading so that the progress maximum is known; a file added
            // under the root during the load is not read.
            List<string> files = Directory.EnumerateFiles(root, "*", options).ToList();
            AddProgressMax(_action, files.Count);

            // Example: 16 processors with a divider of 4 give 4 files at a time; a divider of 0 or
            // less counts as 1, and 2 processors with a divider of 4 still give 1.
            var parallel_options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / Math.Max(1, _file_paralel_divider)),
                CancellationToken = _cancellation_token,
            };
            // Parallel.ForEach starts no further files once the token is cancelled and then throws
            // OperationCanceledException; any other exception thrown by LoadFile ends the loop as
            // an AggregateException.
            Parallel.ForEach(files, parallel_options, file =>
            {
                // The path is split into the root and the part relative to it, so the collector
                // and the database record keep the root apart from the file's place under it.
                LoadFile(new FilePath(root, Path.GetRelativePath(root, file)), _data_model, _action, _object_map, _generator_id, _files_collector, _loading_informations, _databaseBL);
            });
        }

        /// <summary>
        /// Reads the files in the order given.
        /// </summary>
        public void LoadDICOMFromIndividualFiles(IEnumerable<FilePath> _file_paths, IDataModel _data_model, IAction _action, IObjectMap _object_map, CancellationToken _cancellation_token, IDatabaseBL _databaseBL, IGeneratorID _generator_id)
        {
            // The list is taken once, so the progress maximum equals the number of files and the
            // passed sequence is not enumerated twice.
            List<FilePath> paths = _file_paths.ToList();
            AddProgressMax(_action, paths.Count);
            foreach (FilePath path in paths)
            {
                // Files are read one after another on the calling thread, and cancellation is
                // checked only between files, so a file already started is finished.
                _cancellation_token.ThrowIfCancellationRequested();
                // No collector and no loading counts are passed, so files read here are added to
                // neither.
                LoadFile(path, _data_model, _action, _object_map, _generator_id, null, null, _databaseBL);
            }
        }

        /// <summary>
        /// Sets the contours of the ROIs of a complete structure set (for a plan, of its structure set) whose contours are not
        /// initialized yet; each ROI then raises PropertyChanged("ContoursList").
        /// </summary>
        void ILoader.LoadAdditionalData(IDataCommon _object, IDataModel _data_model, IAction _action, IObjectMap _object_map, CancellationToken _cancellation_token)
        {
            // Implemented explicitly, so it is reached only through ILoader. A plan leads to its
            // structure set; any other object, or a plan whose structure set is not a
            // StructureSet, gives null and nothing is done.
            StructureSet structure_set = (_object as StructureSet) ?? ((_object as IPlan)?.StructureSet as StructureSet);
            // Only a Complete structure set is read, since its contours come from its own file.
            if (structure_set == null || structure_set.Completeness.State != CompletenessStateType.Complete)
            {
                return;
            }
            // Only ROIs whose contours are not initialized are set, so a second call does not
            // reread ROIs that are already filled.
            List<ROI> rois = structure_set.ROIs.OfType<ROI>().Where(roi => !roi.ContoursInitialized).ToList();
            if (rois.Count == 0)
            {
                return;
            }

            // The first source marked available that opens as DICOM is used; when none opens, the
            // ROIs stay as they are.
            IDatasetSource dataset = OpenFirstAvailable(structure_set);
            if (dataset == null)
            {
                Logger.Info("No readable file of structure set " + structure_set.UID);
                return;
            }

            // Contours are grouped by Referenced ROI Number, and items with the same number append
            // to one list. Example: two ROI Contour items for ROI 3, with 2 and 5 contours, give
            // ROI 3 seven contours.
            var contours = new Dictionary<int, List<IContour>>();
            foreach (IDatasetSource roi_contour in dataset.GetItems(DicomTag.ROIContourSequence))
            {
                // An item without a number cannot be matched to an ROI and is skipped.
                int? roi_number = roi_contour.GetInt(DicomTag.ReferencedROINumber);
                if (!roi_number.HasValue)
                {
                    continue;
                }
                if (!contours.TryGetValue(roi_number.Value, out List<IContour> list))
                {
                    list = new List<IContour>();
                    contours.Add(roi_number.Value, list);
                }
                list.AddRange(roi_contour.GetItems(DicomTag.ContourSequence).Select(ReadContour));
            }

            // Progress counts ROIs, not contours.
            AddProgressMax(_action, rois.Count);
            foreach (ROI roi in rois)
            {
                _cancellation_token.ThrowIfCancellationRequested();
                // An ROI without a matching item gets an empty list instead of staying unset.
                roi.ContoursList = contours.TryGetValue(roi.ROINumber, out List<IContour> list) ? list : new List<IContour>();
                AddProgressState(_action);
            }
        }

        /// <summary>
        /// Takes out of the data model what was read from the files. An image leaves its series and the structure sets'
        /// contour images; a dose or RT image leaves its plan and beams; a plan or structure set still referred to becomes a
        /// stub; a series without objects that no structure set refers to is removed.
        /// </summary>
        public void RemoveDICOMFromIndividualFiles(IEnumerable<FilePath> _file_paths, IDataModel _data_model, IObjectMap _object_map)
        {
            // The lock is taken once per file, so other threads can load between two files.
            foreach (FilePath path in _file_paths)
            {
                // The path is made full the same way LoadFile does, so it matches the key under
                // which the object map recorded the file.
                string full_path = Path.GetFullPath(path.FullPath());
                lock (_object_map.SyncRoot)
                {
                    // Only SeriesObjects are handled; any other object recorded for the file stays
                    // in the map.
                    foreach (SeriesObject data_object in _object_map.GetObjectsOfSource(full_path).OfType<SeriesObject>())
                    {
                        _object_map.RemoveSource(full_path, data_object);
                        // An object read from several copies of its file stays loaded until its
                        // last source is removed.
                        data_object.DataSources.Remove(full_path);
                        if (data_object.DataSources.Count == 0)
                        {
                            // With no file left, Unload decides what becomes a stub and what
                            // leaves the data model.
                            Unload(data_object, _data_model, _object_map);
                        }
                    }
                }
            }
        }

        #endregion

        #region Reading a file

        /// <summary>
        /// Reads one file into the data model; with a connected database, records the objects read with the file's
        /// properties and the data set as XML.
        /// </summary>
        private void LoadFile(FilePath _path, IDataModel _data_model, IAction _action, IObjectMap _object_map, IGeneratorID _generator_id, IFilePathCollector _files_collector, ILoadingInformations _loading_informations, IDatabaseBL _databaseBL)
        {
            // The full path is the single key for a file in the object map and in the objects'
            // DataSources, whatever form the FilePath parts take.
            string full_path = Path.GetFullPath(_path.FullPath());
            DicomDataset dataset;
            try
            {
                // Parsing happens before the object map's lock is taken, so several threads parse
                // at once.
                dataset = DicomFile.Open(full_path).Dataset;
            }
            catch (DicomFileException ex)
            {
                // Only a DicomFileException counts as "not DICOM". The file is counted as skipped
                // and still advances progress, so progress reaches its maximum.
                Logger.Info("Skipped, not a readable DICOM file: " + full_path + " (" + ex.Message + ")");
                _loading_informations?.AddFileSkipped();
                AddProgressState(_action);
                return;
            }

            // A file is collected as parsed even when AddDataset then skips it for lacking UIDs or
            // for being a kind the model does not hold.
            _files_collector?.AddParsedFile(_path.Root, _path.Relative);
            var source = new DicomDatasetSource(dataset);
            List<IDataCommon> loaded;
            // Building the objects and reading them back happen under one lock, so another
            // thread's file cannot change the map between the two steps.
            lock (_object_map.SyncRoot)
            {
                AddDataset(source, full_path, _data_model, _object_map, _generator_id, null);
                // The objects are read back from the map by path, so this also returns an object
                // that Begin only gave this file as an extra source.
                loaded = _object_map.GetObjectsOfSource(full_path).OfType<IDataCommon>().ToList();
            }
            // Database recording runs outside the lock; a file that built no object is not
            // recorded.
            if (_databaseBL != null && _databaseBL.DbConnectionInitialized && loaded.Count > 0)
            {
                Record(loaded, _path, full_path, dataset, _databaseBL);
            }
            // FilesRead counts every file that opened as DICOM, even one that built no object.
            _loading_informations?.AddFileRead();
            AddProgressState(_action);
        }

        /// <summary>
        /// Builds the object of a data set (a file's, or the XML stored for it) into the data model; _full_path is its file,
        /// _object_id its ID in the database (null when read from the file). The caller holds the object map's lock.
        /// </summary>
        internal void AddDataset(IDatasetSource _dataset, string _full_path, IDataModel _data_model, IObjectMap _object_map, IGeneratorID _generator_id, long? _object_id)
        {
            // The context reads the SOP instance and series instance UIDs once, and Begin and
            // Finish use them as keys.
            var context = new FileContext(_dataset, _full_path, _data_model, _object_map, _generator_id, _object_id);
            // Both UIDs are required: the SOP instance UID keys the object and the series UID keys
            // its series.
            if (context.SOPInstanceUID == null || context.SeriesInstanceUID == null)
            {
                Logger.Info("Skipped, no SOP instance or series instance UID: " + _full_path);
                return;
            }

            // Modality is compared upper-cased, so "rtplan" also counts as a plan; any other or
            // missing modality falls through to the image test.
            switch (_dataset.GetText(DicomTag.Modality)?.ToUpperInvariant())
            {
                case "RTDOSE":
                    LoadDose(context);
                    break;
                case "RTPLAN":
                    LoadPlan(context);
                    break;
                case "RTSTRUCT":
                    LoadStructureSet(context);
                    break;
                case "RTIMAGE":
                    LoadRTImage(context);
                    break;
                default:
                    // Only a data set with both pixel data and an image position becomes an image;
                    // for example, a data set without pixel data is skipped.
                    if (_dataset.Contains(DicomTag.PixelData) && _dataset.Contains(DicomTag.ImagePositionPatient))
                    {
                        LoadImage(context);
                    }
                    else
                    {
                        Logger.Info("Skipped, not a kind of object the data model holds: " + _full_path);
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the frame of reference and the pixel grid of an image or a dose.
        /// </summary>
        private void ReadGrid(FileContext _context, GridObject _grid)
        {
            IDatasetSource dataset = _context.Dataset;
            // Frames of reference are shared, so every grid with the same UID gets the same
            // object.
            _grid.FOR = GetFrameOfReference(_context, dataset.GetText(DicomTag.FrameOfReferenceUID));
            _grid.Position = dataset.GetPoint(DicomTag.ImagePositionPatient) ?? default(Point3D);
            // When the orientation is missing or has fewer than six values, the grid's orientation
            // is left as it is; a missing position becomes the origin.
            if (dataset.GetOrientation(out UnitVector3D row, out UnitVector3D column))
            {
                _grid.OrientationRow = row;
                _grid.OrientationColumn = column;
            }
            // Missing Rows or Columns become 0.
            _grid.Rows = dataset.GetInt(DicomTag.Rows) ?? 0;
            _grid.Colums = dataset.GetInt(DicomTag.Columns) ?? 0;
            double[] spacing = dataset.GetDoubles(DicomTag.PixelSpacing);
            // Pixel Spacing holds the row spacing, then the column spacing; with fewer than two
            // values the spacing is left as it is.
            if (spacing.Length >= 2)
            {
                _grid.PixelSpacingRow = spacing[0];
                _grid.PixelSpacingColumn = spacing[1];
            }
        }

        private void LoadImage(FileContext _context)
        {
            // Begin returns false when this UID is already complete from another file, so a copy
            // only adds a source.
            if (!Begin(_context, uid => new Image(uid), out Image image))
            {
                return;
            }
            ReadGrid(_context, image);
            IDatasetSource dataset = _context.Dataset;
            image.SliceLocation = dataset.GetDouble(DicomTag.SliceLocation);
            image.SliceThickness = dataset.GetDouble(DicomTag.SliceThickness);
            // Images go into their series only; the last argument, false, keeps them out of the
            // data model's direct list.
            Finish(_context, image, image.FOR, false);

            // Structure sets read before this image already refer to its UID and get the image
            // now. Structure sets read later find it in the map in LoadStructureSet.
            foreach (StructureSet structure_set in _context.ObjectMap.GetReferrers(image.UID).OfType<StructureSet>())
            {
                structure_set.SetContourImage(image.UID, image);
            }
        }

        private void LoadDose(FileContext _context)
        {
            if (!Begin(_context, uid => new Dose(uid), out Dose dose))
            {
                return;
            }
            ReadGrid(_context, dose);
            IDatasetSource dataset = _context.Dataset;
            // A dose without Number of Frames counts as one frame.
            dose.NumberOfFrames = dataset.GetInt(DicomTag.NumberOfFrames) ?? 1;
            dose.GridFrameOffsetVector = dataset.GetDoubles(DicomTag.GridFrameOffsetVector);
            dose.DoseGridScaling = dataset.GetDouble(DicomTag.DoseGridScaling);
            // A summation type that does not parse becomes UNKNOWN, which AttachToBeams ignores.
            dose.DoseSummationType = dataset.GetEnum(DicomTag.DoseSummationType, SummationType.UNKNOWN);
            dose.Units = dataset.GetEnum(DicomTag.DoseUnits, DoseUnits.NONE);
            dose.DoseType = dataset.GetText(DicomTag.DoseType);
            dose.DoseComment = dataset.GetText(DicomTag.DoseComment);

            // Collects every referenced plan UID and every referenced beam number across all plan
            // references, fraction groups and beam items, skipping items that have no value.
            var plan_uids = new List<string>();
            var beam_numbers = new List<int>();
            foreach (IDatasetSource plan_reference in dataset.GetItems(DicomTag.ReferencedRTPlanSequence))
            {
                string plan_uid = plan_reference.GetText(DicomTag.ReferencedSOPInstanceUID);
                if (plan_uid != null)
                {
                    plan_uids.Add(plan_uid);
                }
                foreach (IDatasetSource fraction_group in plan_reference.GetItems(DicomTag.ReferencedFractionGroupSequence))
                {
                    foreach (IDatasetSource beam in fraction_group.GetItems(DicomTag.ReferencedBeamSequence))
                    {
                        int? beam_number = beam.GetInt(DicomTag.ReferencedBeamNumber);
                        if (beam_number.HasValue)
                        {
                            beam_numbers.Add(beam_number.Value);
                        }
                    }
                }
            }
            dose.ReferencedPlanUIDs = plan_uids.ToArray();
            dose.BeamNumbers = beam_numbers.ToArray();

            // Only the first referenced plan is linked; the others stay only in
            // ReferencedPlanUIDs. A plan not read yet is created as a stub of this file's patient.
            if (plan_uids.Count > 0)
            {
                Plan plan = GetPlan(_context, plan_uids[0]);
                dose.Plan = plan;
                plan.AddDose(dose);
                // If the plan is already filled, the dose goes onto its beams now; if it is a
                // stub, LoadPlan attaches the dose once the plan's file is read.
                AttachToBeams(plan, dose);
            }
            Finish(_context, dose, dose.FOR, true);
        }

        private void LoadPlan(FileContext _context)
        {
            if (!Begin(_context, uid => new Plan(uid), out Plan plan))
            {
                return;
            }
            IDatasetSource dataset = _context.Dataset;
            plan.FOR = GetFrameOfReference(_context, dataset.GetText(DicomTag.FrameOfReferenceUID));
            plan.Label = dataset.GetText(DicomTag.RTPlanLabel);
            plan.Name = dataset.GetText(DicomTag.RTPlanName);
            plan.Description = dataset.GetText(DicomTag.RTPlanDescription);
            plan.PlanIntent = dataset.GetText(DicomTag.PlanIntent);
            plan.PlanDateTime = dataset.GetDateTime(DicomTag.RTPlanDate, DicomTag.RTPlanTime);
            // An approval module is made only when Approval Status is present; a status that does
            // not parse becomes UNAPPROVED.
            plan.ApprovalModule = dataset.Contains(DicomTag.ApprovalStatus)
                ? new ApprovalModule(dataset.GetEnum(DicomTag.ApprovalStatus, ApprovalStatus.UNAPPROVED), dataset.GetDateTime(DicomTag.ReviewDate, DicomTag.ReviewTime), dataset.GetText(DicomTag.ReviewerName))
                : null;

            // Beam items without a Beam Number come back null and are dropped here.
            List<IBeam> beams = dataset.GetItems(DicomTag.BeamSequence).Select(ReadBeam).Where(beam => beam != null).ToList();
            plan.SetBeams(beams);
            plan.BrachyTreatmentType = dataset.GetEnum(DicomTag.BrachyTreatmentType, BrachyTreatmentType.None);
            // A plan is Brachy when it holds either brachy tag, even without a value, since
            // Contains needs no value; otherwise it is External.
            plan.PlanType = dataset.Contains(DicomTag.BrachyTreatmentType) || dataset.Contains(DicomTag.ApplicationSetupSequence) ? PlanType.Brachy : PlanType.External;
            // The external subtype follows the first beam's radiation type, so a first ELECTRON
            // beam gives Electron. A brachy plan, or a plan with no beams, gets None.
            plan.ExternalSubtype = plan.PlanType == PlanType.External && beams.Count > 0 ? ToExternalSubtype(beams[0].RadiationType) : ExternalSubtype.None;
            plan.ApplicationSetups = dataset.GetItems(DicomTag.ApplicationSetupSequence)
                .Select(setup => new ApplicationSetup(setup.GetText(DicomTag.ApplicationSetupName), setup.GetInt(DicomTag.ApplicationSetupNumber), setup.GetText(DicomTag.ApplicationSetupType)))
                .ToArray();

            // Doses read before this plan were linked to a stub without beams; now that the beams
            // exist, each BEAM dose is put onto its beams.
            foreach (IDose dose in plan.Doses)
            {
                AttachToBeams(plan, dose);
            }

            // The first reference that carries a UID wins; the structure set becomes a stub when
            // it has not been read yet.
            plan.StructureSetUID = dataset.GetItems(DicomTag.ReferencedStructureSetSequence)
                .Select(reference => reference.GetText(DicomTag.ReferencedSOPInstanceUID))
                .FirstOrDefault(uid => uid != null);
            plan.StructureSet = plan.StructureSetUID == null ? null : GetStructureSet(_context, plan.StructureSetUID);
            Finish(_context, plan, plan.FOR, true);
        }

        private void LoadStructureSet(FileContext _context)
        {
            if (!Begin(_context, uid => new StructureSet(uid), out StructureSet structure_set))
            {
                return;
            }
            IDatasetSource dataset = _context.Dataset;
            // The label is used when the name is absent.
            structure_set.Name = dataset.GetText(DicomTag.StructureSetName) ?? dataset.GetText(DicomTag.StructureSetLabel);
            structure_set.Description = dataset.GetText(DicomTag.StructureSetDescription);
            structure_set.StructureSetDateTime = dataset.GetDateTime(DicomTag.StructureSetDate, DicomTag.StructureSetTime);

            var image_uids = new List<string>();
            var referenced_series = new List<ISeries>();
            // Walks frame of reference, study, series and contour image items, collecting the
            // referenced series (stubs when unknown) and the UIDs of the contour images.
            foreach (IDatasetSource frame in dataset.GetItems(DicomTag.ReferencedFrameOfReferenceSequence))
            {
                foreach (IDatasetSource study in frame.GetItems(DicomTag.RTReferencedStudySequence))
                {
                    foreach (IDatasetSource series in study.GetItems(DicomTag.RTReferencedSeriesSequence))
                    {
                        string series_uid = series.GetText(DicomTag.SeriesInstanceUID);
                        if (series_uid != null)
                        {
                            referenced_series.Add(GetSeries(_context, series_uid));
                        }
                        image_uids.AddRange(series.GetItems(DicomTag.ContourImageSequence)
                            .Select(image => image.GetText(DicomTag.ReferencedSOPInstanceUID))
                            .Where(uid => uid != null));
                    }
                }
            }
            // Referrer entries from an earlier reading of this structure set are dropped first, so
            // the map holds only the current references.
            foreach (var old_reference in structure_set.ReferencedContourImages)
            {
                _context.ObjectMap.RemoveReferrer(old_reference.Item1, structure_set);
            }
            // The Select runs lazily, so each distinct UID is registered as referred to by this
            // structure set only while SetReferencedContourImages enumerates it. An image found in
            // the map is paired with its UID now; LoadImage sets any image that is read later.
            structure_set.SetReferencedContourImages(image_uids.Distinct().Select(uid =>
            {
                _context.ObjectMap.AddReferrer(uid, structure_set);
                _context.ObjectMap.TryGet(uid, out Image image);
                return Tuple.Create(uid, (IImage)image);
            }));
            // GetSeries returns the mapped object for a UID, so a series met under several frames
            // or studies repeats as the same object, and Distinct drops the repeats.
            structure_set.ReferencedSeries = referenced_series.Distinct().ToArray();

            // Observations are grouped by the ROI they refer to, and the lookup gives an empty
            // group to an ROI without observations. Example: two observations for ROI 2 both go to
            // ROI 2.
            ILookup<int, IROIObservation> observations = dataset.GetItems(DicomTag.RTROIObservationsSequence)
                .Where(observation => observation.GetInt(DicomTag.ReferencedROINumber).HasValue)
                .ToLookup(observation => observation.GetInt(DicomTag.ReferencedROINumber).Value,
                          observation => (IROIObservation)new ROIObservation(observation.GetText(DicomTag.RTROIInterpretedType)));
            // ROIs without an ROI Number are dropped. Contours are not read here;
            // LoadAdditionalData reads them later from the file.
            structure_set.ROIs = dataset.GetItems(DicomTag.StructureSetROISequence)
                .Where(roi => roi.GetInt(DicomTag.ROINumber).HasValue)
                .Select(roi => new ROI(structure_set, roi.GetInt(DicomTag.ROINumber).Value, roi.GetText(DicomTag.ROIName), observations[roi.GetInt(DicomTag.ROINumber).Value]))
                .ToArray();
            // A null frame of reference is passed, so a new series gets none, and a complete
            // series keeps whatever frame it already has.
            Finish(_context, structure_set, null, true);
        }

        private void LoadRTImage(FileContext _context)
        {
            if (!Begin(_context, uid => new RTImage(uid), out RTImage rt_image))
            {
                return;
            }
            IDatasetSource dataset = _context.Dataset;
            rt_image.RTImageLabel = dataset.GetText(DicomTag.RTImageLabel);
            rt_image.RTImageDescription = dataset.GetText(DicomTag.RTImageDescription);
            // Uses the third value of Image Type (index 2); for example, "DERIVED\SECONDARY\DRR"
            // gives "DRR".
            rt_image.RTImageType = dataset.GetText(DicomTag.ImageType, 2);
            double[] isocenter = dataset.GetDoubles(DicomTag.IsocenterPosition);
            // The isocenter is set only when three values are present; otherwise it is left as it
            // is.
            if (isocenter.Length >= 3)
            {
                rt_image.IsocenterPositionX = isocenter[0];
                rt_image.IsocenterPositionY = isocenter[1];
                rt_image.IsocenterPositionZ = isocenter[2];
            }
            rt_image.BeamNumber = dataset.GetInt(DicomTag.ReferencedBeamNumber);
            rt_image.ReferencedPlanUID = dataset.GetItems(DicomTag.ReferencedRTPlanSequence)
                .Select(reference => reference.GetText(DicomTag.ReferencedSOPInstanceUID))
                .FirstOrDefault(uid => uid != null);
            // Only the first referenced plan with a UID is linked; a plan not read yet becomes a
            // stub.
            if (rt_image.ReferencedPlanUID != null)
            {
                Plan plan = GetPlan(_context, rt_image.ReferencedPlanUID);
                rt_image.Plan = plan;
                plan.AddRTImage(rt_image);
            }
            // The frame of reference reaches only the series, through Finish; the RT image itself
            // does not store it.
            Finish(_context, rt_image, GetFrameOfReference(_context, dataset.GetText(DicomTag.FrameOfReferenceUID)), true);
        }

        #endregion

        #region Linking

        /// <summary>
        /// Finds or creates the object of the file; false when it is complete already (another copy of its file), which only adds the file to its sources.
        /// </summary>
        private static bool Begin<T>(FileContext _context, Func<string, T> _create, out T _object) where T : SeriesObject
        {
            // An object not in the map is created and mapped under its SOP instance UID. An object
            // already in the map is either a stub to fill or, when complete, the object of another
            // copy of this file.
            if (!_context.ObjectMap.TryGet(_context.SOPInstanceUID, out _object))
            {
                _object = _create(_context.SOPInstanceUID);
                _context.ObjectMap.Set(_context.SOPInstanceUID, _object);
            }
            else if (_object.Completeness.State == CompletenessStateType.Complete)
            {
                // Add returns false for a path already known, so reading the same file twice adds
                // no second source entry to the map.
                if (_object.DataSources.Add(_context.FullPath))
                {
                    _context.ObjectMap.AddSource(_context.FullPath, _object);
                }
                // Returning false stops the Load method, so a copy's values never overwrite the
                // object that was read first.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets what every object has (patient, series, instance number, creation time, ID, source), puts it into its series and the
        /// data model, and marks it and its series complete.
        /// </summary>
        private static void Finish(FileContext _context, SeriesObject _object, IFrameOfReference _frame_of_reference, bool _add_to_data_model)
        {
            IDatasetSource dataset = _context.Dataset;
            Patient patient = GetPatient(_context);
            Series series = GetSeries(_context, _context.SeriesInstanceUID);
            // Only a series that is not complete yet takes its values from this file. Later files
            // of the same series change only a missing frame of reference.
            if (series.Completeness.State != CompletenessStateType.Complete)
            {
                series.Patient = patient;
                series.Modality = dataset.GetText(DicomTag.Modality);
                series.SeriesNumber = dataset.GetInt(DicomTag.SeriesNumber);
                series.Description = dataset.GetText(DicomTag.SeriesDescription);
                series.SeriesDateTime = dataset.GetDateTime(DicomTag.SeriesDate, DicomTag.SeriesTime);
                series.FOR = _frame_of_reference;
                // A series keeps its first ID, and an ID is generated only when a generator is
                // given.
                if (series.ObjectID == null)
                {
                    series.ObjectID = _context.GeneratorID?.GenerateNewID();
                }
            }
            else if (series.FOR == null)
            {
                series.FOR = _frame_of_reference;
            }

            _object.Patient = patient;
            _object.Series = series;
            _object.InstanceNumber = dataset.GetInt(DicomTag.InstanceNumber);
            _object.CreationDateTime = dataset.GetDateTime(DicomTag.InstanceCreationDate, DicomTag.InstanceCreationTime);
            // An object keeps an ID it already has; otherwise it takes the database ID from the
            // context or, failing that, a new one.
            if (_object.ObjectID == null)
            {
                _object.ObjectID = _context.ObjectID ?? _context.GeneratorID?.GenerateNewID();
            }
            // The source is added both to the object and to the map, so removal can find the
            // object by file and count the sources it has left.
            _object.DataSources.Add(_context.FullPath);
            _context.ObjectMap.AddSource(_context.FullPath, _object);
            series.AddObject(_object);
            // Images stay out of the data model's direct list and are reached through their
            // series.
            if (_add_to_data_model)
            {
                _context.DataModel.AddObject(_object);
            }
            // Set last; from here on Begin treats any other file with this SOP instance UID as a
            // copy.
            _object.Completeness.State = CompletenessStateType.Complete;
            series.Completeness.State = CompletenessStateType.Complete;
        }

        /// <summary>
        /// The patient by Patient ID (by name when there is none), created and added to the data model when new.
        /// </summary>
        private static Patient GetPatient(FileContext _context)
        {
            string id = _context.Dataset.GetText(DicomTag.PatientID);
            string name = _context.Dataset.GetText(DicomTag.PatientName);
            // The key is the Patient ID, else the name, so files with neither share one patient.
            // IDs and names share one key space.
            string key = id ?? name ?? string.Empty;
            if (!_context.ObjectMap.TryGet(key, out Patient patient))
            {
                // The birth date is read without a time tag.
                patient = new Patient(name, id, _context.Dataset.GetDateTime(DicomTag.PatientBirthDate, null));
                _context.ObjectMap.Set(key, patient);
                _context.DataModel.AddPatient(patient);
            }
            return patient;
        }

        /// <summary>
        /// The one frame of reference of a UID, created and added to the data model when new; null for no UID.
        /// </summary>
        private static FrameOfReference GetFrameOfReference(FileContext _context, string _uid)
        {
            // A null UID leaves the grid, plan or series without a frame of reference.
            if (_uid == null)
            {
                return null;
            }
            if (!_context.ObjectMap.TryGet(_uid, out FrameOfReference frame_of_reference))
            {
                frame_of_reference = new FrameOfReference(_uid);
                _context.ObjectMap.Set(_uid, frame_of_reference);
                _context.DataModel.AddFrameOfReference(frame_of_reference);
            }
            return frame_of_reference;
        }

        /// <summary>
        /// The series of a UID; a new one is a stub of the file's patient, added to the data model.
        /// </summary>
        private static Series GetSeries(FileContext _context, string _uid)
        {
            return GetStub(_context, _uid, (uid, patient) => new Series(uid) { Patient = patient });
        }

        /// <summary>
        /// The plan of a UID; a new one is a stub of the file's patient, added to the data model.
        /// </summary>
        private static Plan GetPlan(FileContext _context, string _uid)
        {
            return GetStub(_context, _uid, (uid, patient) => new Plan(uid) { Patient = patient });
        }

        /// <summary>
        /// The structure set of a UID; a new one is a stub of the file's patient, added to the data model.
        /// </summary>
        private static StructureSet GetStructureSet(FileContext _context, string _uid)
        {
            return GetStub(_context, _uid, (uid, patient) => new StructureSet(uid) { Patient = patient });
        }

        /// <summary>
        /// The object of a UID from the object map; when there is none, the one created for the file's
        /// patient is mapped and added to the data model.
        /// </summary>
        private static T GetStub<T>(FileContext _context, string _uid, Func<string, Patient, T> _create) where T : class, IDataCommon
        {
            // Map lookups go by kind and key, so a Plan and a Series with the same UID are
            // separate entries. A new stub gets the patient of the file that refers to it.
            if (!_context.ObjectMap.TryGet(_uid, out T stub))
            {
                stub = _create(_uid, GetPatient(_context));
                _context.ObjectMap.Set(_uid, stub);
                _context.DataModel.AddObject(stub);
            }
            return stub;
        }

        /// <summary>
        /// Puts a BEAM dose on the plan's beams it refers to.
        /// </summary>
        private static void AttachToBeams(Plan _plan, IDose _dose)
        {
            // Only a BEAM dose is per beam; a dose with another summation type is linked to the
            // plan alone.
            if (_dose.DoseSummationType != SummationType.BEAM)
            {
                return;
            }
            foreach (int beam_number in _dose.BeamNumbers)
            {
                // Beam numbers the plan does not have are skipped, as are beams that are not Beam
                // objects.
                if (_plan.Beams.TryGetValue(beam_number, out IBeam beam))
                {
                    (beam as Beam)?.AddDose(_dose);
                }
            }
        }

        private static IBeam ReadBeam(IDatasetSource _beam)
        {
            // An item without a Beam Number gives null, which LoadPlan filters out.
            int? number = _beam.GetInt(DicomTag.BeamNumber);
            if (!number.HasValue)
            {
                return null;
            }
            // The technique switch uses the upper-cased text, but GetEnum parses case-sensitively,
            // so a value whose case differs from the enum names falls back to STATIC or PHOTON.
            string beam_type = _beam.GetText(DicomTag.BeamType)?.ToUpperInvariant();
            return new Beam(number.Value, _beam.GetText(DicomTag.BeamName), _beam.GetText(DicomTag.BeamDescription),
                _beam.GetEnum(DicomTag.BeamType, BeamType.STATIC), _beam.GetEnum(DicomTag.RadiationType, RadiationType.PHOTON),
                GetBeamTechnique(_beam, beam_type));
        }

        /// <summary>
        /// Arc when the first control point rotates the gantry (CW or CC); else Dynamic or Static by Beam Type; else Unknown.
        /// </summary>
        private static BeamTechniqueType GetBeamTechnique(IDatasetSource _beam, string _beam_type)
        {
            // Only the first control point decides. With no control points or no rotation
            // direction, rotation is null and Beam Type decides; for example, NONE with Beam Type
            // DYNAMIC gives Dynamic.
            string rotation = _beam.GetItems(DicomTag.ControlPointSequence).FirstOrDefault()?.GetText(DicomTag.GantryRotationDirection)?.ToUpperInvariant();
            if (rotation == "CW" || rotation == "CC")
            {
                return BeamTechniqueType.Arc;
            }
            switch (_beam_type)
            {
                case "DYNAMIC":
                    return BeamTechniqueType.Dynamic;
                case "STATIC":
                    return BeamTechniqueType.Static;
                default:
                    return BeamTechniqueType.Unknown;
            }
        }

        private static ExternalSubtype ToExternalSubtype(RadiationType _radiation_type)
        {
            switch (_radiation_type)
            {
                case RadiationType.PHOTON:
                    return ExternalSubtype.Photon;
                case RadiationType.ELECTRON:
                    return ExternalSubtype.Electron;
                case RadiationType.PROTON:
                    return ExternalSubtype.Proton;
                case RadiationType.NEUTRON:
                    return ExternalSubtype.Neutron;
                case RadiationType.ION:
                    return ExternalSubtype.Ion;
                default:
                    // Any other radiation type gives None.
                    return ExternalSubtype.None;
            }
        }

        private static IContour ReadContour(IDatasetSource _contour)
        {
            double[] data = _contour.GetDoubles(DicomTag.ContourData);
            var points = new List<Point3D>();
            // Contour Data holds x, y, z triples, and one or two trailing values that do not make
            // a full triple are dropped; for example, 7 values give 2 points.
            for (int i = 0; i + 2 < data.Length; i += 3)
            {
                points.Add(new Point3D(data[i], data[i + 1], data[i + 2]));
            }
            return new Contour(ToContourGeometricType(_contour.GetText(DicomTag.ContourGeometricType)), points);
        }

        private static ContourGeometricType ToContourGeometricType(string _text)
        {
            switch (_text?.ToUpperInvariant())
            {
                case "POINT":
                    return ContourGeometricType.Point;
                case "OPEN_PLANAR":
                    return ContourGeometricType.OpenPlanar;
                case "OPEN_NONPLANAR":
                    return ContourGeometricType.OpenNonplanar;
                default:
                    // A missing or unknown type counts as closed planar.
                    return ContourGeometricType.ClosedPlanar;
            }
        }

        #endregion

        #region Removing

        /// <summary>
        /// Marks the object NotLoaded and takes it out of its series, then undoes the links of its
        /// kind. The series is checked last, since losing this object may leave it empty.
        /// </summary>
        private static void Unload(SeriesObject _object, IDataModel _data_model, IObjectMap _object_map)
        {
            _object.Completeness.State = CompletenessStateType.NotLoaded;
            Series series = _object.Series as Series;
            series?.RemoveObject(_object);

            switch (_object)
            {
                case Image image:
                    // The image leaves the map but not the data model, which LoadImage never added
                    // it to. Structure sets that refer to it keep the UID but lose the image.
                    _object_map.Remove<Image>(image.UID);
                    foreach (StructureSet structure_set in _object_map.GetReferrers(image.UID).OfType<StructureSet>())
                    {
                        structure_set.SetContourImage(image.UID, null);
                    }
                    break;
                // The dose leaves the data model, its plan and every beam of that plan; a stub
                // plan left without doses or RT images is removed.
                case Dose dose:
                    _data_model.RemoveObject(dose);
                    _object_map.Remove<Dose>(dose.UID);
                    if (dose.Plan is Plan dose_plan)
                    {
                        dose_plan.RemoveDose(dose);
                        foreach (Beam beam in dose_plan.Beams.Values.OfType<Beam>())
                        {
                            beam.RemoveDose(dose);
                        }
                        DropUnusedStub(dose_plan, _data_model, _object_map);
                    }
                    break;
                // The RT image leaves the data model and its plan; a stub plan left without doses
                // or RT images is removed.
                case RTImage rt_image:
                    _data_model.RemoveObject(rt_image);
                    _object_map.Remove<RTImage>(rt_image.UID);
                    if (rt_image.Plan is Plan rt_image_plan)
                    {
                        rt_image_plan.RemoveRTImage(rt_image);
                        DropUnusedStub(rt_image_plan, _data_model, _object_map);
                    }
                    break;
                // The unloaded plan stays as a stub while doses or RT images refer to it.
                // Otherwise it leaves the data model, and then a stub structure set that no
                // remaining plan refers to goes too.
                case Plan plan:
                    DropUnusedStub(plan, _data_model, _object_map);
                    if (plan.StructureSet is StructureSet plan_structure_set)
                    {
                        DropUnusedStub(plan_structure_set, _data_model, _object_map);
                    }
                    break;
                // Drops this structure set's contour image referrers and removes it when no plan
                // refers to it, then rechecks its referenced series.
                case StructureSet structure_set:
                    foreach (var reference in structure_set.ReferencedContourImages)
                    {
                        _object_map.RemoveReferrer(reference.Item1, structure_set);
                    }
                    DropUnusedStub(structure_set, _data_model, _object_map);
                    foreach (Series referenced_series in structure_set.ReferencedSeries.OfType<Series>())
                    {
                        // A referenced series with no objects is kept as a stub while any
                        // structure set in the data model refers to it, including this one if it
                        // stayed as a stub.
                        DropUnusedSeries(referenced_series, _data_model, _object_map);
                    }
                    break;
            }

            if (series != null)
            {
                DropUnusedSeries(series, _data_model, _object_map);
            }
        }

        /// <summary>
        /// Removes a stub plan that no dose or RT image refers to.
        /// </summary>
        private static void DropUnusedStub(Plan _plan, IDataModel _data_model, IObjectMap _object_map)
        {
            // Only a stub is removed, so a complete plan without doses stays.
            if (_plan.Completeness.State == CompletenessStateType.NotLoaded && _plan.NumberOfDoses == 0 && _plan.RTImages.Count == 0)
            {
                _data_model.RemoveObject(_plan);
                _object_map.Remove<Plan>(_plan.UID);
            }
        }

        /// <summary>
        /// Removes a stub structure set that no plan of the data model refers to.
        /// </summary>
        private static void DropUnusedStub(StructureSet _structure_set, IDataModel _data_model, IObjectMap _object_map)
        {
            // Every plan of the data model is checked, so the cost grows with the number of plans.
            if (_structure_set.Completeness.State == CompletenessStateType.NotLoaded && !_data_model.GetPlans().Any(plan => plan.StructureSet == _structure_set))
            {
                _data_model.RemoveObject(_structure_set);
                _object_map.Remove<StructureSet>(_structure_set.UID);
            }
        }

        /// <summary>
        /// A series without objects becomes a stub; it is removed when no structure set refers to it either.
        /// </summary>
        private static void DropUnusedSeries(Series _series, IDataModel _data_model, IObjectMap _object_map)
        {
            // A series that still has objects stays complete and is kept.
            if (_series.ObjectsCount > 0)
            {
                return;
            }
            _series.Completeness.State = CompletenessStateType.NotLoaded;
            // A structure set that still refers to the empty series keeps it as a stub, so the
            // reference keeps pointing at a mapped object.
            if (!_data_model.GetStructureSets().Any(structure_set => structure_set.ReferencedSeries.Contains(_series)))
            {
                _data_model.RemoveObject(_series);
                _object_map.Remove<Series>(_series.UID);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Queues the objects read from a file for the database: the file's root, relative path, size, modification time
        /// (UTC) and MD5 checksum, and the data set's identity and XML.
        /// </summary>
        private static void Record(IEnumerable<IDataCommon> _objects, FilePath _path, string _full_path, DicomDataset _dataset, IDatabaseBL _databaseBL)
        {
            var source = new DicomDatasetSource(_dataset);
            var file = new FileInfo(_full_path);
            // The size and modification time are read from the file after parsing, and the
            // checksum reads the whole file a second time.
            var properties = new FileProperties
            {
                Path = new FilePath(_path.Root, _path.Relative),
                Size = file.Length,
                ModifiedAt = file.LastWriteTimeUtc,
                CheckSum = CheckSum(_full_path),
            };
            // The data set is stored as XML, so AddDataset can later rebuild the object from its
            // stored record without the file.
            var info = new DCMInfo
            {
                sop_class_uid = source.GetText(DicomTag.SOPClassUID),
                sop_instance_uid = source.GetText(DicomTag.SOPInstanceUID),
                modality = source.GetText(DicomTag.Modality),
                xml_data = XmlDatasetSource.ToXml(_dataset),
            };
            // Every object of the file gets the same properties and info.
            foreach (IDataCommon data_object in _objects)
            {
                _databaseBL.AddRecord(data_object, properties, info);
            }
        }

        /// <summary>
        /// The MD5 of the file's content in hexadecimal (32 characters, as Files.Checksum holds).
        /// </summary>
        private static string CheckSum(string _full_path)
        {
            using (FileStream stream = File.OpenRead(_full_path))
            {
                // MD5 gives 16 bytes, which Convert.ToHexString writes as 32 upper-case
                // hexadecimal characters.
                return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(stream));
            }
        }

        private static IDatasetSource OpenFirstAvailable(DataCommon _object)
        {
            // Sources not marked available are skipped; a file that fails to open as DICOM is
            // logged, and the next one is tried.
            foreach (IDataSourceInfo source in _object.DataSources.Sources.Where(source => source.SourceAvailable))
            {
                try
                {
                    return new DicomDatasetSource(DicomFile.Open(source.Source).Dataset);
                }
                catch (DicomFileException ex)
                {
                    Logger.Info(ex);
                }
            }
            return null;
        }

        private static void AddProgressMax(IAction _action, int _count)
        {
            if (_action == null)
            {
                return;
            }
            // The action is locked because LoadDICOMFromFolder updates progress from several
            // threads, and += is not atomic.
            lock (_action)
            {
                _action.ProgressMax += _count;
            }
        }

        private static void AddProgressState(IAction _action)
        {
            if (_action == null)
            {
                return;
            }
            lock (_action)
            {
                _action.ProgressState += 1;
            }
        }

        /// <summary>
        /// The logger is fetched on each use instead of being kept in a field.
        /// </summary>
        private static Log.ILogger Logger
        {
            get
            {
                return Log.LogManager.GetLogger();
            }
        }

        #endregion
    }
}
