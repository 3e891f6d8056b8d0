// Uygulamanın modal pencereleri (seçim, onay, aile raporlama) açıkken
// iç içe açılış derinliğini sayar; IsOpen en az bir modal açık mı söyler.
using System.Threading;

namespace SmartBrowse.UI.Views.Shared
{
    public static class ModalScope
    {
        /// <summary>
        /// Counts nested open modals; 0 means none. Only Interlocked and Volatile touch it, so
        /// reads from other threads see the current depth.
        /// </summary>
        private static int _depth;

        public static bool IsOpen => Volatile.Read(in _depth) > 0;

        public static System.IDisposable Enter()
        {
            Interlocked.Increment(ref _depth);
            return new Scope();
        }

        private sealed class Scope : System.IDisposable
        {
            /// <summary>
            /// Makes Dispose idempotent, so a second Dispose of the same scope cannot decrement the
            /// depth twice.
            /// </summary>
            private bool _done;

            public void Dispose()
            {
                if (_done) return;
                _done = true;

                Interlocked.Decrement(ref _depth);
            }
        }
    }
}
