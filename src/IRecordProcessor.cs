/*
 * Declares a disposable record processor that can be stopped or flushed.
 */
using System;

namespace BL {
    public interface IRecordProcessor : IDisposable {
        void Stop();
        void Flush();
    }
}
