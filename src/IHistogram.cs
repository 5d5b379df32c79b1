/*
 * Declares histogram binning of samples into a bin-to-count map and cumulation of bin counts over
 * a sample total.
 */
using System.Collections.Generic;

namespace BL {
    public interface IHistogram {
        Dictionary<int, uint> Calculate(IEnumerable<double> _data, int _num_of_bins, double _bin_size, double _lower);
        IEnumerable<uint> Cumulate(IEnumerable<uint> _histogram, uint _number_of_samples);
    }
}
