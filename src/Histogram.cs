/*
 * Builds fixed-width histograms with underflow and overflow bins and converts bin counts to counts
 * of samples not yet passed.
 */
using System.Collections.Generic;

namespace BL
{
    public class Histogram : IHistogram
    {
        public Histogram()
        {

        }

        public Dictionary<int, uint> Calculate(IEnumerable<double> _data, int _num_of_bins, double _bin_size, double _lower)
        {
            Dictionary<int, uint> histogram = new Dictionary<int, uint>();

            // Keys -1 to _num_of_bins give 902 entries for 900 bins: -1 holds values below _lower,
            // the last key values at or past the top edge.
            for (int i = -1; i <= _num_of_bins; i++)
            {
                histogram[i] = 0;
            }

            foreach (var value in _data)
            {
                double bin_position = (value - _lower) / _bin_size;
                int bin_index = (int)bin_position;

                // Tested on bin_position because the cast truncates toward zero: -0.5 would
                // otherwise land in bin 0.
                if (bin_position < 0) bin_index = -1;
                else if (bin_position >= _num_of_bins) bin_index = _num_of_bins;

                histogram[bin_index]++;
            }

            return histogram;
        }

        public IEnumerable<uint> Cumulate(IEnumerable<uint> _histogram, uint _number_of_samples)
        {
            uint cumulate = 0;
            bool end = false;
            foreach (uint bin in _histogram)
            {
                if (end)
                    break;
                // Bins 0, 3, 7, 0 with 10 samples yield 10, 7, 0; the loop stops after reaching
                // the total.
                cumulate += bin;
                end = (_number_of_samples == cumulate);
                yield return _number_of_samples - cumulate;
            }
        }
    }
}
