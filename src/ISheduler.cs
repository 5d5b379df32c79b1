/*
 * Declares a scheduler contract with start and stop.
 */
using BLCommon;

namespace BL {
    public interface ISheduler {
        void Start();
        void Stop();
    }
}
