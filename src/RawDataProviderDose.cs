/*
 * Exposes each frame of one multi-frame dose object as raw frame data, with a fresh frame ID for
 * each frame index. The constructor fills the ID-to-index map once. A read looks the ID up, opens
 * the dose's first readable DICOM source and hands the index to RawFrameDataCommon. It then folds
 * the dose grid scaling into the returned rescale slope and intercept. GetFrameData opens the
 * source again on every call, while GetAllFramesRawData opens it once and shares it, with one
 * RawFrameDataCommon, across all the frames it yields.
 */
using DM;
using Log;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BL {
    public class RawDataProviderDose : IDataProvider {
        /// <summary>
        /// Maps each frame ID to its zero-based frame index within the dose's DICOM image; within
        /// this class it is filled only by the constructor.
        /// </summary>
        private Dictionary<IRawFrameID, Int32> mFramesDictionary = new Dictionary<IRawFrameID, Int32>();

        public RawDataProviderDose(IDose _dose) {
            Dose = _dose;
            // Adds one entry per frame index from 0 to NumberOfFrames - 1, each under its own new
            // ID: 3 frames give indices 0, 1 and 2, and a count of zero or less leaves the map
            // empty.
            for (Int32 frame = 0; frame < Dose.NumberOfFrames; ++frame) {
                IRawFrameID frame_id = new RawFrameID();
                AddFrame(frame_id, frame);
            }
        }

        public ProviderType TypeOfDataAccess {
            get {
                return ProviderType.all_frames_raw_data;
            }
        }

        public IReadOnlyDictionary<IRawFrameID, int> FramesDictionary {
            get {
                return mFramesDictionary;
            }
        }

        /// <summary>
        /// Returns the boxed frame index for a known ID, or null for an ID not in the map; IDs
        /// compare by reference, so only the instances this provider created will match.
        /// </summary>
        public Object GetFrameDataInfo(IRawFrameID _id) {
            Int32 frame;

            if (FramesDictionary.TryGetValue(_id, out frame)) {
                return frame;
            }

            return null;
        }

        public IEnumerable<IRawFrameID> Frames() {
            return mFramesDictionary.Keys;
        }

        /// <summary>
        /// Yields lazily, one pair per mapped frame; the DICOM image and the common helper are
        /// created on the first MoveNext and reused for every frame that follows.
        /// </summary>
        public IEnumerable<Frame_ID_Data_Pair> GetAllFramesRawData() {
            var frame_data_common = new RawFrameDataCommon();
            var dicom_image = GetDicomImage();

            int frame = -1;
            foreach (IRawFrameID id in Frames()) {
                if (FramesDictionary.TryGetValue(id, out frame)) {
                    Frame_ID_Data_Pair pair;

                    pair.id = id;
                    pair.raw_frame_data = CreateRawFrameData(frame, dicom_image, frame_data_common, out ErrorCode error);

                    yield return pair;
                }
            }
        }

        public DataProviderFrameInfo GetFrameData(IRawFrameID _id) {
            ErrorCode error = ErrorCode.NoError;
            IRawFrameData frame_data = null;
            var frame = -1;

            Dicom.Imaging.DicomImage dicom_image = GetDicomImage();
            var frame_data_common = new RawFrameDataCommon();

            // An unknown ID leaves FrameData null while ErrorCode stays NoError, so a caller has
            // to test FrameData rather than the code.
            if (FramesDictionary.TryGetValue(_id, out frame)) {
                frame_data = CreateRawFrameData(frame, dicom_image, frame_data_common, out error);
            }
            return new DataProviderFrameInfo { FrameData = frame_data, ErrorCode = error };
        }

        Task<DataProviderFrameInfo> IDataProvider.GetFrameDataAsync(IRawFrameID _id, bool _try_again) {
            // Explicit implementation, reachable only through an IDataProvider reference; it runs
            // the synchronous lookup on a thread-pool thread.
            return Task.Run(() => GetFrameData(_id));
        }

        private IDose Dose { get; set; }
        private void AddFrame(IRawFrameID _frameID, Int32 _frame) {
            mFramesDictionary.Add(_frameID,_frame);
        }

        private IRawFrameData CreateRawFrameData(Int32 frame, Dicom.Imaging.DicomImage _dicom_image, RawFrameDataCommon _frame_data_common, out ErrorCode _error) {
            _error = ErrorCode.NoError;

            var result = _frame_data_common.CreateRawFrameData(_dicom_image, frame, out _error);

            // A null result from the helper is passed straight up with whatever error the helper
            // set; scaling is applied only to data that was created.
            if (result == null) {
                return null;
            }

            // Scaling both slope and intercept multiplies every rescaled value by the same factor:
            // raw 200 with slope 2 and intercept 10 gives 410, and with scaling 0.001 the new
            // slope 0.002 and intercept 0.01 give 0.41.
            if (Dose.DoseGridScaling.HasValue) {
                result.RescaleIntercept *= Dose.DoseGridScaling.Value;
                result.RescaleSlope *= Dose.DoseGridScaling.Value;
            }

            return result;
        }

        private Dicom.Imaging.DicomImage GetDicomImage() {
            // Tries the available sources in order and returns the first one that opens as a
            // DicomImage; each failure is logged at Info level before the next source is tried,
            // and null comes back when none opens.
            foreach (IDataSourceInfo ds_info in Dose.DataSourceInfoInterface.Sources) {
                if (ds_info.SourceAvailable) {
                    try {
                        return new Dicom.Imaging.DicomImage(ds_info.Source);
                    }
                    catch (Dicom.DicomFileException ex) {
                        LogManager.GetLogger().Info(ex);
                    }
                    catch (Exception ex) {
                        LogManager.GetLogger().Info(ex);
                    }
                }
            }
            return null;
        }
    }
}
