/*
 * Serves a series of images as frames, one fresh frame ID per image, with each frame being frame 0
 * of that image's DICOM data. A lookup maps the ID to its image, opens the image's first readable
 * source and passes it to a new RawFrameDataCommon. An unknown ID yields
 * ErrorCode.FrameUnhavailable. Both GetFrameData overloads build the data anew on every call.
 * GetAllFramesRawData and GetFrameDataAsync both go through the overload that returns
 * DataProviderFrameInfo.
 */
using DM;
using Log;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BL {
    class RawDataProviderSeries : IDataProvider {
        /// <summary>
        /// One entry per image passed to the constructor; the same image given twice gets two
        /// separate IDs.
        /// </summary>
        private Dictionary<IRawFrameID, IImage> mFramesDictionary = new Dictionary<IRawFrameID, IImage>();

        public RawDataProviderSeries(IEnumerable<IImage> _images) {
            foreach (IImage image in _images) {
                IRawFrameID frame_id = new RawFrameID();
                AddImageFrame(frame_id, image);
            }
        }

        public IReadOnlyDictionary<IRawFrameID, IImage> FramesDictionary {
            get {
                return mFramesDictionary;
            }
        }

        public ProviderType TypeOfDataAccess {
            get {
                return ProviderType.frames_dictionary;
            }
        }

        /// <summary>
        /// Returns true only when frame data was created. On a miss the data is null and the error
        /// is FrameUnhavailable; otherwise the error comes from opening or decoding the image.
        /// </summary>
        public bool GetFrameData(IRawFrameID _id, out IRawFrameData _raw_frame_data, out ErrorCode _error) {
            _raw_frame_data = null;

            IImage image = null;

            if (FramesDictionary.TryGetValue(_id, out image)) {
                // Always frame index 0, because each image in the series is treated as a single
                // frame.
                _raw_frame_data = CreateRawFrameData(image, 0, out _error);
            }
            else {
                _error = ErrorCode.FrameUnhavailable;
            }

            return _raw_frame_data != null;
        }

        public DataProviderFrameInfo GetFrameData(IRawFrameID _id) {
            IRawFrameData frame_data = null;
            ErrorCode error;
            IImage image = null;

            if (FramesDictionary.TryGetValue(_id, out image)) {
                frame_data = CreateRawFrameData(image, 0, out error);
            }
            else {
                error = ErrorCode.FrameUnhavailable;
            }
            return new DataProviderFrameInfo { FrameData = frame_data, ErrorCode = error };
        }

        public async Task<DataProviderFrameInfo> GetFrameDataAsync(IRawFrameID _id, bool _try_again) {
           // Runs the synchronous overload on a thread-pool thread and awaits its result.
           return await Task.Run(() => GetFrameData(_id));
        }

        public IEnumerable<IRawFrameID> Frames() {
            return mFramesDictionary.Keys;
        }

        public Object GetFrameDataInfo(IRawFrameID _id) {
            IImage image = null;

            if (FramesDictionary.TryGetValue(_id, out image)) {
                return image;
            }

            return null;
        }

        /// <summary>
        /// Yields lazily and builds each frame on demand, so every frame reopens its own DICOM
        /// source; a frame that fails still yields a pair, with null data.
        /// </summary>
        public IEnumerable<Frame_ID_Data_Pair> GetAllFramesRawData() {
            foreach (IRawFrameID id in Frames()) {
                Frame_ID_Data_Pair pair;

                pair.id = id;
                pair.raw_frame_data = GetFrameData(id).FrameData;

                yield return pair;
            }
        }

        private void AddImageFrame(IRawFrameID _frameID, IImage _image) {
            mFramesDictionary.Add(_frameID,_image);
        }

        private IRawFrameData CreateRawFrameData(IImage _image, int frame, out ErrorCode _error) {
            Dicom.Imaging.DicomImage dicom_image = GetDicomImage(_image, out _error);

            // Stops when no source opened; the error from GetDicomImage then names the last source
            // that failed, or stays NoError if no source was available.
            if (dicom_image == null) return null;

            var frame_data_common = new RawFrameDataCommon();

            // The helper's out parameter overwrites _error, so a failure logged for an earlier
            // source does not survive once a later source opens.
            return frame_data_common.CreateRawFrameData(dicom_image, frame, out _error);
        }

        private Dicom.Imaging.DicomImage GetDicomImage(IImage _image, out ErrorCode _error) {
            _error = ErrorCode.NoError;

            Dicom.Imaging.DicomImage dicom_image = null;

            // Tries the available sources in order and stops at the first that constructs. Each
            // failure is logged and sets an error code by exception kind, so after several
            // failures the last one wins. The codec and file catches must stay ahead of the
            // general one, which maps every other exception to DicomFileException.
            foreach (IDataSourceInfo ds_info in _image.DataSourceInfoInterface.Sources) {
                if (ds_info.SourceAvailable) {
                    try {
                        dicom_image = new Dicom.Imaging.DicomImage(ds_info.Source);
                        break;//exit loop when found first valid source
                    }
                    catch (Dicom.Imaging.Codec.DicomCodecException ex) {
                        LogManager.GetLogger().Info(ex);
                        _error = ErrorCode.DicomCodecException;
                    }
                    catch (Dicom.DicomFileException ex) {
                        LogManager.GetLogger().Info(ex);
                        _error = ErrorCode.DicomFileException;
                    }
                    catch (Exception ex) {
                        LogManager.GetLogger().Info(ex);
                        _error = ErrorCode.DicomFileException;
                    }
                }
            }
            return dicom_image;
        }

        /// <summary>
        /// Typed form of GetFrameDataInfo for callers inside the assembly: the image for a known
        /// ID, otherwise null.
        /// </summary>
        internal IImage GetImage(IRawFrameID _id) {
            IImage image = null;

            if (FramesDictionary.TryGetValue(_id, out image)) {
                return image;
            }

            return null;
        }
    }
}
