/*
 * Keeps per-planet quality state in parallel arrays that all share one slot index, with Capacity
 * read from buildingInc alone. EnsureCapacity grows every array in one step, so any slot valid in
 * one array is valid in all. prevProduced holds QualityData.ProducedSlots entries per slot.
 * SyncRoot is a shared object that callers can lock on.
 */
using System;

namespace DSPQualitySystem
{
    public class PlanetQuality
    {
        public int planetId;
        public readonly object SyncRoot = new object();
        public byte[] buildingInc = new byte[0];
        public int[] poolInc = new int[0];
        public int[] poolCount = new int[0];
        public short[] inputLevel = new short[0];
        public short[] pendingLevel = new short[0];
        public byte[] wasReplicating = new byte[0];
        public int[] prevProduced = new int[0];
        public int[] pickedSinceTick = new int[0];
        public int[] storageBase = new int[0];
        public int Capacity
        {
            get { return buildingInc.Length; }
        }
        public void EnsureCapacity(int capacity)
        {
            if (capacity <= buildingInc.Length) return;
            // Growth doubles, with a floor of 64, and jumps straight to the request when doubling
            // is not enough: length 0 asked for 10 gives 64; length 64 asked for 65 gives 128;
            // length 64 asked for 300 gives 300.
            int n = buildingInc.Length < 64 ? 64 : buildingInc.Length * 2;
            if (n < capacity) n = capacity;
            int oldIn = inputLevel == null ? 0 : inputLevel.Length;
            buildingInc = Grow(buildingInc, n);
            poolInc = Grow(poolInc, n);
            poolCount = Grow(poolCount, n);
            inputLevel = Grow(inputLevel, n);
            // Only the newly added tail is set to -1 as the empty marker, so existing levels
            // survive; the int arrays and byte arrays instead start their new slots at zero.
            for (int i = oldIn; i < inputLevel.Length; i++) inputLevel[i] = -1;
            int oldPd = pendingLevel == null ? 0 : pendingLevel.Length;
            pendingLevel = Grow(pendingLevel, n);
            for (int i = oldPd; i < pendingLevel.Length; i++) pendingLevel[i] = -1;
            wasReplicating = Grow(wasReplicating, n);
            storageBase = Grow(storageBase, n);
            pickedSinceTick = Grow(pickedSinceTick, n);
            int oldPp = prevProduced == null ? 0 : prevProduced.Length;
            // This array is n times ProducedSlots long, so oldPp is a length in entries rather
            // than in slots, and the fill to -1 covers exactly the new entries.
            prevProduced = Grow(prevProduced, n * QualityData.ProducedSlots);
            for (int i = oldPp; i < prevProduced.Length; i++) prevProduced[i] = -1;
        }
        static T[] Grow<T>(T[] source, int length)
        {
            var result = new T[length];
            // Existing elements are copied to the same indices, so slot numbers stay stable; a
            // null or empty source just yields a zeroed array.
            if (source != null && source.Length > 0) Array.Copy(source, result, source.Length);
            return result;
        }
    }

}
