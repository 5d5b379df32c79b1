using System.Collections.Generic;
using System.Threading.Tasks;

namespace DM
{
    /// <summary>
    /// Reads the frames of a dose or a series.
    /// </summary>
    public interface IDataProvider
    {
        ProviderType TypeOfDataAccess { get; }

        IEnumerable<IRawFrameID> Frames();

        /// <summary>
        /// What a frame is: its index for a dose, its IImage for a series.
        /// </summary>
        object GetFrameDataInfo(IRawFrameID _id);

        DataProviderFrameInfo GetFrameData(IRawFrameID _id);

        Task<DataProviderFrameInfo> GetFrameDataAsync(IRawFrameID _id, bool _try_again);

        IEnumerable<Frame_ID_Data_Pair> GetAllFramesRawData();
    }
}
