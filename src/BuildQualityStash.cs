/*
 * Holds a first-in, first-out queue of (item id, per-item inc) pairs recorded between BeginBatch
 * and EndBatch, which a consumer then drains in order through TryPopFor by matching each item id.
 * Push records only while a batch is open. A head that does not match the requested id discards
 * the whole queue, so the consumer and the queue never drift out of step. All state is static and
 * shared by every caller.
 */
using System;

namespace DSPQualitySystem
{
    /// <summary>
    /// Batch FIFO from single + box build preview quality encoding.
    /// </summary>
    public static class BuildQualityStash
    {
        private struct Entry
        {
            public int itemId;
            public int perItem;
        }

        private const int MaxEntries = 1024;
        /// <summary>
        /// Starts at 32 slots and doubles whenever it is full. Once MaxEntries (1024) entries are
        /// queued, further pushes are dropped silently.
        /// </summary>
        private static Entry[] _entries = new Entry[32];
        private static int _count;
        private static bool _capturing;
        private static bool _warnedMismatch;

        public static bool Capturing { get { return _capturing; } }

        public static void BeginBatch()
        {
            _count = 0;
            _capturing = true;
        }

        public static void EndBatch()
        {
            _capturing = false;
            _count = 0;
        }

        public static void Push(int itemId, int perItem)
        {
            if (!_capturing || itemId <= 0) return;
            // Clamps the value to the range 0..QualityMath.IncPerItemMax, so for example -5 is
            // stored as 0.
            if (perItem < 0) perItem = 0;
            else if (perItem > QualityMath.IncPerItemMax) perItem = QualityMath.IncPerItemMax;

            if (_count >= MaxEntries) return;
            if (_count == _entries.Length)
            {
                var grown = new Entry[_entries.Length * 2];
                Array.Copy(_entries, grown, _entries.Length);
                _entries = grown;
            }
            _entries[_count].itemId = itemId;
            _entries[_count].perItem = perItem;
            _count++;
        }

        public static bool TryPopFor(int itemId, out int perItem)
        {
            perItem = 0;
            if (_count <= 0) return false;
            var head = _entries[0];
            if (head.itemId != itemId)
            {
                if (!_warnedMismatch)
                {
                    _warnedMismatch = true;
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning("[QSystem][build] stash item mismatch: preview=" + itemId +
                                              " queueHead=" + head.itemId + "; dropping batch to avoid wrong quality");
                }
                // On a mismatch the entire queue is cleared, not just its head. The warning is
                // logged only once per process, because _warnedMismatch is never reset.
                _count = 0;
                return false;
            }
            perItem = head.perItem;
            // Shifts the remaining entries left by one so index 0 always stays the head; this
            // costs time linear in the queue length.
            for (int i = 0; i < _count - 1; i++) _entries[i] = _entries[i + 1];
            _count--;
            return true;
        }
    }
}
