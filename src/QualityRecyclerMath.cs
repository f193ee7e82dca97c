namespace DSPQualitySystem
{
    /// <summary>Per-coater recycler account: the quality points it holds.</summary>
    public struct RecyclerState { public int Points; }

    /// <summary>
    /// Pure, dependency-free harvest-to-points math for the per-planet quality
    /// recycler. Bonus (INC) slots of harvested items are converted 1:1 into quality
    /// points; every PointsPerSpray points fund one spray.
    /// </summary>
    public static class QualityRecyclerMath
    {
        /// <summary>Quality-point cost of one spray. 1 harvested INC slot = 1 point,
        /// 4 points form one spray.</summary>
        public const int PointsPerSpray = 4;

        /// <summary>Default minimum per-item INC harvest used as the harvest threshold.</summary>
        public const int DefaultMinPerItem = 1;

        /// <summary>Default account cap for a planet, used when no positive capacity is given.</summary>
        public const int DefaultCapacity = 600;

        // ---------------------------------------------------------------- heap feed

        /// <summary>Points pocketed for a single harvested item: exactly one point per
        /// INC slot. A non-positive INC (no bonus) pockets nothing.</summary>
        public static int PointsFromCargoInc(int cargoInc)
        {
            return cargoInc > 0 ? cargoInc : 0;
        }

        /// <summary>Number of sprays the heap currently funds, given the point
        /// contribution. remainder = points that don't fill a spray slot.</summary>
        public static int SpraysFromPoints(int points, out int remainder)
        {
            if (points <= 0) { remainder = 0; return 0; }
            remainder = points % PointsPerSpray;
            return points / PointsPerSpray;
        }

        /// <summary>Total of the harvest account and the new harvest, clamped to
        /// at most 1,048,576. Negative inputs count as 0.</summary>
        public static int MergePoints(int accountPoints, int harvestedPoints)
        {
            const int hardCeiling = 1048576;
            long a = accountPoints > 0 ? accountPoints : 0;
            long h = harvestedPoints > 0 ? harvestedPoints : 0;
            long sum = a + h;
            if (sum > hardCeiling) return hardCeiling;
            return (int)sum;
        }

        /// <summary>Harvest gate: true iff this landing pack (totalInc / stack) has
        /// at least minPerItem points per item, i.e. QualityMath.PerItemPoints(totalInc,
        /// stack) >= minPerItem. A negative minPerItem is treated as 0.</summary>
        public static bool ShouldHarvest(int totalInc, int stack, int minPerItem)
        {
            if (totalInc <= 0 || stack <= 0) return false;
            int threshold = minPerItem < 0 ? 0 : minPerItem;
            return QualityMath.PerItemPoints(totalInc, stack) >= threshold;
        }

        /// <summary>Account-cap free room: the per-planet cap minus everything already
        /// in the account. Clamped to >= 0 so a pre-existing over-cap account simply
        /// pockets nothing.</summary>
        public static int FreeRoom(int capacity, int incCount, int extraIncCount)
        {
            int cap = capacity > 0 ? capacity : DefaultCapacity;
            int existing = (incCount > 0 ? incCount : 0) + (extraIncCount > 0 ? extraIncCount : 0);
            int room = cap - existing;
            return room < 0 ? 0 : room;
        }

        /// <summary>How many sprays the account can currently fund, bounded by
        /// freeRoom. A negative freeRoom is treated as 0.</summary>
        public static int SpraysThatFit(int points, int freeRoom)
        {
            int remainder;
            int sprays = SpraysFromPoints(points, out remainder);
            int roomCap = freeRoom > 0 ? freeRoom : 0;
            return sprays < roomCap ? sprays : roomCap;
        }
    }
}
