/*
 * Plain value holder for histogram parameters: samples, bins, bin size, lower bound.
 */
namespace BL
{
    public struct HistogamSettings
    {
        public uint SamplesCount;        
        public int BinsCount;
        public double BinSize;
        public double LowerBound;
    }
}
