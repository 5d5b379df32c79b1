/*
 * Empty frame key; each instance equals only itself in dictionaries.
 */
using DM;
namespace BL {
    public class RawFrameID : IRawFrameID {
        public RawFrameID() {
        }
    }
}
