using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Usuals;
using DM;

namespace BL
{
	/// <summary>
	/// IDataProvider implementation, that uses preloading (caching) of RawFrameData.
	/// </summary>
	internal class DataProviderCached<TOBJECT> : IDataProvider, IAsyncInitialization<TOBJECT, IRawFrameID> where TOBJECT : class
	{
		IAsyncInitializer<TOBJECT, IRawFrameID> mInitializer;
		/// <summary>
		/// Entries are added with TryAdd and never replaced. The cache is emptied only by the bulk
		/// reload.
		/// </summary>
		ConcurrentDictionary<IRawFrameID, IRawFrameData> mFrameDataCache = new ConcurrentDictionary<IRawFrameID, IRawFrameData>();

		public DataProviderCached(IDataProvider _raw_data_provider, TOBJECT _initialized_object)
		{
			RawDataProvider = _raw_data_provider;
			InitializedObject = _initialized_object;
		}

		public ProviderType TypeOfDataAccess => ProviderType.SeparateDataLoad;

		/// <summary>
		/// Returns RawFrameData for given id from the cache, or reads it from the raw data provider if it is not cached yet.
		/// </summary>
		public DataProviderFrameInfo GetFrameData(IRawFrameID _id)
		{
			IRawFrameData raw_frame_data;

			ErrorCode error_code = ErrorCode.EOK;
			// A null id returns ENullArgument with no data and reads nothing.
			if (_id == null)
			{
				raw_frame_data = null;
				error_code = ErrorCode.ENullArgument;
			}
			else if (!FetchFromFrameCache(_id, out raw_frame_data))
				return ReadFrameData(_id);

			// return from cache, do not cache again
			return new DataProviderFrameInfo { FrameData = raw_frame_data, ErrorCode = error_code };
		}

		/// <summary>
		/// Returns RawFrameData for given id, if raw frame data is cached or can be loaded by an initialization task.
		/// </summary>
		/// <param name="_id">Frame for which the IDataProvider retrieves raw frame data.</param>
		/// <param name="_try_again">
		/// If the method was not able to provide frame data, should the IDataProvider attempt to gather raw data from provider?
		/// True - yes, try again. False - no, return error code, if frame data are unavailable.
		/// </param>
		public async Task<DataProviderFrameInfo> GetFrameDataAsync(IRawFrameID _id, bool _try_again)
		{
			ErrorCode error_code = ErrorCode.EOK;

			IRawFrameData raw_frame_data;

			if (_id == null)
			{
				raw_frame_data = null;
				error_code = ErrorCode.ENullArgument;
			}
			else
			{
				// The existing task is looked up before the cache check so it can be reused or
				// replaced below.
				Task<IRawFrameID> get_frame_data_task = Initializer.GetTask(_id);

				if (!FetchFromFrameCache(_id, out raw_frame_data))
				{
					if (_try_again)
					{
						// A task is rerun only when the earlier one has finished and frames load
						// separately. Otherwise the existing work is just prioritized.
						if (get_frame_data_task != null && get_frame_data_task.Status == TaskStatus.RanToCompletion && RawDataProvider.TypeOfDataAccess == ProviderType.SeparateDataLoad)
						{
							// the previous task already ran, so a new task for this frame is created and prioritized
							GetNewIndividualInitializationTask(_id, out get_frame_data_task);
							Initializer?.Prioritize(get_frame_data_task);
						}
						else if (get_frame_data_task == null && RawDataProvider.TypeOfDataAccess == ProviderType.BulkDataLoad)
						{
							// no task exists yet, so a new bulk loading task is created and prioritized
							GetNewBulkInitializationTask(_id, out get_frame_data_task);
							Initializer?.Prioritize(get_frame_data_task);
						}
						else
						{
							Initializer?.Prioritize(_id);
						}

						// When there is no task to wait for, awaiting an empty task still yields,
						// so the prioritized work can run.
						if (get_frame_data_task != null)
							await get_frame_data_task;
						else
							// make previous asynchronic task effective
							await Task.Factory.StartNew(() => { });
					}

					// The cache is checked again after waiting. A frame still missing gives
					// EFrameNotAvailable.
					if (!FetchFromFrameCache(_id, out raw_frame_data))
						error_code = ErrorCode.EFrameNotAvailable;
				} // is available
			} // id not null

			// return from cache, do not cache again
			return new DataProviderFrameInfo { FrameData = raw_frame_data, ErrorCode = error_code };
		}

		public IDictionary<IRawFrameID, Task<IRawFrameID>> GetInitializationTasks()
		{
			IDictionary<IRawFrameID, Task<IRawFrameID>> frames = new Dictionary<IRawFrameID, Task<IRawFrameID>>();

			if (RawDataProvider.TypeOfDataAccess == ProviderType.SeparateDataLoad)
			{
				foreach (var frame_id in RawDataProvider.Frames())
				{
					Task<IRawFrameID> t = null;
					// Tasks are created without being started. Whoever receives them must start
					// them.
					GetNewIndividualInitializationTask(frame_id, out t);
					frames.Add(frame_id, t);
				}
			}
			else
			{
				// Bulk loading uses a single task under a new id, because one read fills every
				// frame.
				IRawFrameID fid = new RawFrameID();
				Task<IRawFrameID> t = null;
				GetNewBulkInitializationTask(fid, out t);
				frames.Add(fid, t);
			}

			return frames;
		}

		void GetNewIndividualInitializationTask(IRawFrameID _task_id, out Task<IRawFrameID> _task)
		{
			_task = new Task<IRawFrameID>(() =>
			{
				ReadIndividualFrame(_task_id);
				return _task_id;
			});
		}

		void GetNewBulkInitializationTask(IRawFrameID _task_id, out Task<IRawFrameID> _task)
		{
			_task = new Task<IRawFrameID>(() =>
			{
				// The cache is cleared before reloading, so concurrent readers can miss frames
				// until ReadAllFrames completes.
				RemoveAllFrames();
				ReadAllFrames();
				return _task_id;
			});
		}

		public TOBJECT GetInitializedObject()
		{
			return InitializedObject;
		}

		public IEnumerable<IRawFrameID> Frames() => RawDataProvider.Frames();
		public object GetFrameDataInfo(IRawFrameID _id) => RawDataProvider.GetFrameDataInfo(_id);
		public IEnumerable<Frame_ID_Data_Pair> GetAllFramesRawData()
		{
			throw new System.NotSupportedException();
		}

		public IAsyncInitializer<TOBJECT, IRawFrameID> Initializer { get => mInitializer; set => mInitializer = value; }

		#region Properties

		IDataProvider RawDataProvider { get; }

		TOBJECT InitializedObject { get; }

		#endregion Properties


		/// <summary>
		/// Reads frame data from IDataProvider and adds them to the cache.
		/// Depending on the provider type, either the requested frame or all frames are read.
		/// </summary>
		DataProviderFrameInfo ReadFrameData(IRawFrameID _id)
		{
			IRawFrameData raw_frame_data=null;

			// This stays ENullArgument when a bulk read does not contain the requested id.
			ErrorCode error_code = ErrorCode.ENullArgument;

			if (RawDataProvider == null)
			{
				error_code = ErrorCode.EDataProviderNotSet;
				raw_frame_data = null;
			}
			else
			{
				if (RawDataProvider.TypeOfDataAccess == ProviderType.SeparateDataLoad)
				{
					return ReadIndividualFrame(_id);
				}
				else
				{
					ReadAllFrames();

					if (FetchFromFrameCache(_id, out raw_frame_data))
						error_code = ErrorCode.EOK;
				}
			}

			// again, do not recache cached frame
			return new DataProviderFrameInfo { FrameData = raw_frame_data, ErrorCode = error_code };
		}

		async Task<DataProviderFrameInfo> ReadFrameDataAsync(IRawFrameID _id)
		{
			IRawFrameData raw_frame_data=null;
			ErrorCode errorcode;

			if (RawDataProvider == null)
			{
				errorcode = ErrorCode.EDataProviderNotSet;
				raw_frame_data = null;
			}
			else
			{
				if (RawDataProvider.TypeOfDataAccess == ProviderType.SeparateDataLoad)
				{
					var frame_info = await RawDataProvider.GetFrameDataAsync(_id, true);
					raw_frame_data = frame_info.FrameData;
					errorcode = frame_info.ErrorCode;
					// add just read frame to cache
					if (raw_frame_data != null)
						AddToFrameCache(_id, raw_frame_data);
				}
				else
				{
					errorcode = ErrorCode.ENullArgument;

					foreach (var frame_pair in RawDataProvider.GetAllFramesRawData())
					{
						AddToFrameCache(frame_pair.id, frame_pair.raw_frame_data);
						// one of the frames is the frame we are looking for
						if (frame_pair.id == _id)
						{
							raw_frame_data = frame_pair.raw_frame_data;
							errorcode = ErrorCode.EOK;
						}
					}
				}
			}

			return new DataProviderFrameInfo { FrameData = raw_frame_data, ErrorCode = errorcode };
		}

		DataProviderFrameInfo ReadIndividualFrame(IRawFrameID _id)
		{
			IRawFrameData raw_frame_data = null;

			var frame_info = RawDataProvider.GetFrameData(_id);
			raw_frame_data = frame_info.FrameData;
			ErrorCode errorcode = frame_info.ErrorCode;

			// add just read frame data to the cache
			if (raw_frame_data != null)
				AddToFrameCache(_id, raw_frame_data);

			return new DataProviderFrameInfo { FrameData = raw_frame_data, ErrorCode = errorcode };
		}

		/// <summary>
		/// Reads all frames from IDataProvider and adds them to cache.
		/// </summary>
		void ReadAllFrames()
		{
			// Locking on this serializes bulk reads with Clear and cache lookups. AddToFrameCache
			// itself takes no lock.
			lock (this)
			{
				foreach (var frame_pair in RawDataProvider.GetAllFramesRawData())
				{
					AddToFrameCache(frame_pair.id, frame_pair.raw_frame_data);
				}
			}
		}

		/// <summary>
		/// Removes all frames currently in chache
		/// </summary>
		void RemoveAllFrames()
		{
			lock (this)
			{
				mFrameDataCache.Clear();
			}
		}

		/// <summary>
		/// Adds given frame data with given frame id to the cache. 
		/// </summary>
		bool AddToFrameCache(IRawFrameID _id, IRawFrameData _data)
		{
			// An existing entry for the id is kept and the new data is dropped.
			return mFrameDataCache.TryAdd(_id, _data);
		}

		/// <summary>
		/// Tries to find given frame in the cache.
		/// </summary>
		bool FetchFromFrameCache(IRawFrameID _id, out IRawFrameData _data)
		{
			lock (this)
			{
				if (!mFrameDataCache.TryGetValue(_id, out _data)) return false;
				// A stored null counts as a cache miss.
				return _data != null;
			}
		}
	}
}
