using System;

namespace DSPQualitySystem
{
	/// <summary>
	/// Pure, stateless math for the quality (INC) rolls — no Unity/game types.
	/// </summary>
	public static class QualityMath
	{
		/// <summary>Badge point cap.</summary>
		public const int BadgeMaxPoints = 10;

		/// <summary>Badge threshold default of 1: plain items stay unbadged, only a
		/// real quality level (1..10) shows.</summary>
		public const int BadgeDefaultMinPoints = 1;

		/// <summary>Badge label render styles.</summary>
		public const string BadgeStyleNumber = "number";
		public const string BadgeStyleDot = "dot";
		public const string BadgeStyleBoth = "both";
		/// <summary>● BLACK CIRCLE (U+25CF), written as escapes only.</summary>
		public const string BadgeDotGlyph = "\u25CF";
		/// <summary>Tier-escalated fill colouring: how many quality tiers there are.</summary>
		public const int BadgeTierCount = 4;

		/// <summary>Hundredths per whole INC point in receipt values.</summary>
		public const int RollResolution = 100;

		/// <summary>Max INC a single item can carry.</summary>
		public const int IncPerItemMax = 10;

		/// <summary>Highest point count on the bonus curve.</summary>
		public const int CurveMaxPoints = 10;

		/// <summary>Halo geometry: inner and outer radius fractions.</summary>
		public const float HaloInnerRatio = 0.55f;
		public const float HaloOuterRatio = 1f;
		/// <summary>Pulse envelope: breathes between these two alphas over HaloPulsePeriod seconds.</summary>
		public const float HaloPulseMinAlpha = 0.6f;
		public const float HaloPulseMaxAlpha = 1f;
		public const float HaloPulsePeriod = 2f;
		/// <summary>Vertical hover — a small sine bob.</summary>
		public const float HaloBobAmplitude = 0.12f;
		public const float HaloBobPeriod = 2.5f;
		/// <summary>In-plane spin, per second.</summary>
		public const float HaloSpinDegreesPerSecond = 20f;
		/// <summary>Disc radius as a fraction of the body's larger footprint extent.</summary>
		public const float HaloRadiusFactor = 0.42f;
		/// <summary>Clamp floor/ceiling for the radius so a micro building still gets a
		/// visible disc and a giant one does not spill across the neighbouring belts.</summary>
		public const float HaloMinRadius = 1f;
		public const float HaloMaxRadius = 3.2f;
		/// <summary>Hole — fully transparent up to this radial fraction.</summary>
		public const float HaloHoleQ = 0.55f;
		/// <summary>Ring band at full alpha.</summary>
		public const float HaloRingInnerQ = 0.58f;
		public const float HaloRingOuterQ = 0.82f;
		/// <summary>Outer glow — brightest at the ring, fades over this band to zero at q=1.</summary>
		public const float HaloGlowEndQ = 1f;
		public const float HaloGlowStrength = 0.45f;
		/// <summary>Flat alpha used when the pulse is off.</summary>
		public const float HaloSteadyAlpha = 0.85f;
		/// <summary>Default hex RRGGBB colour for the halo.</summary>
		public const string HaloDefaultColorHex = "FFD24A";
		/// <summary>Targets farther than this are never selected for a halo.</summary>
		public const float HaloMaxDrawDistance = 120f;

		/// <summary>Splitter output ports the quality routing addresses — a DSP splitter
		/// has four ports, so the rule slots are 1:1 with them.</summary>
		public const int SplitterPortCount = 4;

		/// <summary>Routing-rule sentinels: an empty slot and the any-item filter.</summary>
		public const int SplitterRuleNone = 0;
		public const int SplitterRuleAnyItem = 0;

		/// <summary>A rule packs into one int: the item filter in the low 16 bits, the
		/// minimum INC in the 8 bits above. "Any item at any quality" packs to the empty
		/// value, since such a rule can never divert anything.</summary>
		public const int SplitterRuleItemMask = 65535;
		public const int SplitterRuleMinShift = 16;
		public const int SplitterRuleMinMask = 255;
		public const int QualityPointsMax = 10;

		/// <summary>Sorter quality filter sentinel: no INC requirement.</summary>
		public const int SorterMinNone = 0;

		/// <summary>Blueprint parameters block appended after a building's own parameters.</summary>
		public const int BlueprintBlockMagic = 0x51465042;
		public const int BlueprintBlockVersion = 1;
		public const int BlueprintBlockLength = 9;      // magic ver kind proto + 4 rules + minPoints
		public const int BlueprintBlockKindSplitter = 1;
		public const int BlueprintBlockKindSorter = 2;

		/// <summary>Bonus percent per point on the quality curve, indexed 0..10.</summary>
		private static readonly double[] CurveBonusPercent = new double[] { 0d, 2.5, 5d, 7.5, 10d, 15d, 20d, 30d, 40d, 60d, 100d };

		/// <summary>Points 0..10 for a UI badge — <c>totalInc / count</c> clamped to
		/// <c>BadgeMaxPoints</c>. <c>0</c> means "no badge".</summary>
		public static int BadgePointsFromGrid(int totalInc, int count)
		{
			if (count <= 0 || totalInc <= 0) return 0;
			int level = totalInc / count;
			if (level < 0) return 0;
			if (level > BadgeMaxPoints) return BadgeMaxPoints;
			return level;
		}

		/// <summary>Clamps a player-tunable badge threshold into 1..10.</summary>
		public static int BadgeMinPointsClamped(int value)
		{
			if (value < 1) return BadgeDefaultMinPoints;
			if (value > BadgeMaxPoints) return BadgeMaxPoints;
			return value;
		}

		/// <summary>Normalizes a raw BadgeStyle config string into one of the three
		/// known tokens (case-insensitive, whitespace trimmed) — anything unrecognised
		/// falls back to <c>Number</c> so a hand-edited typo cannot disable the badge.</summary>
		public static string BadgeStyleNormalized(string raw)
		{
			if (string.IsNullOrEmpty(raw)) return BadgeStyleNumber;
			string trimmed = raw.Trim();
			if (string.Equals(trimmed, BadgeStyleDot, StringComparison.OrdinalIgnoreCase)) return BadgeStyleDot;
			if (string.Equals(trimmed, BadgeStyleBoth, StringComparison.OrdinalIgnoreCase)) return BadgeStyleBoth;
			return BadgeStyleNumber;
		}

		/// <summary>Whether a badge should render at all — master switch plus the
		/// 1..10 threshold.</summary>
		public static bool BadgeVisible(int points, bool featureEnabled, int minPoints)
		{
			if (!featureEnabled) return false;
			if (points <= 0 || points > BadgeMaxPoints) return false;
			return points >= BadgeMinPointsClamped(minPoints);
		}

		/// <summary>The display string for a badge: the bare number, the bare ● glyph,
		/// or "●" + number. Empty for points outside 1..10, so an unset entry never
		/// shows a stray glyph.</summary>
		public static string BadgeLabelText(int points, string style)
		{
			if (points <= 0 || points > BadgeMaxPoints) return string.Empty;
			string normalized = BadgeStyleNormalized(style);
			if (string.Equals(normalized, BadgeStyleDot, StringComparison.Ordinal))
				return BadgeDotGlyph;
			if (string.Equals(normalized, BadgeStyleBoth, StringComparison.Ordinal))
				return BadgeDotGlyph + points.ToString();
			return points.ToString();
		}

		/// <summary>Escalating 4 fill tiers for 1..10 points: <c>1</c> (1..2) /
		/// <c>2</c> (3..4) / <c>3</c> (5..7) / <c>4</c> (8..10). <c>0</c> for points outside 1..10.</summary>
		public static int BadgeTier(int points)
		{
			if (points <= 0 || points > BadgeMaxPoints) return 0;
			if (points <= 2) return 1;
			if (points <= 4) return 2;
			if (points <= 7) return 3;
			return 4;
		}

		/// <summary>The RRGGBB value for a badge's fill at a given point total —
		/// <c>0</c> for points with no badge (the caller hides it).</summary>
		public static int BadgeColorRgb(int points)
		{
			switch (BadgeTier(points))
			{
				case 1: return 0x93A0AE; // slate gray (1..2)
				case 2: return 0x2F86AE; // steel blue (3..4)
				case 3: return 0x7A5BB0; // purple (5..7)
				case 4: return 0xC79A2A; // gold (8..10)
				default: return 0;
			}
		}
		/// <summary>Whole-number INC per item: the floor of total / count.</summary>
		public static int PerItemPoints(int totalInc, int count)
		{
			if (count <= 0 || totalInc <= 0) return 0;
			return totalInc / count;
		}

		/// <summary>Best-match search over PARALLEL arrays of aggregated grid items: among
		/// entries whose itemId equals itemId and count &gt; 0, the index of the one with
		/// the highest average INC (incTotal/count, cross-multiplied so the comparison
		/// never divides or truncates). Ties keep the earliest index. -1 when nothing matches.</summary>
		public static int ChooseBestMatchGrid(int[] itemIds, int[] counts, int[] incs, int itemId)
		{
			if (itemIds == null || counts == null || incs == null || itemId <= 0) return -1;
			int n = itemIds.Length;
			if (counts.Length < n) n = counts.Length;
			if (incs.Length < n) n = incs.Length;
			int best = -1;
			int bestInc = 0;
			int bestCount = 0;
			for (int i = 0; i < n; i++)
			{
				if (itemIds[i] != itemId || counts[i] <= 0) continue;
				int inc = incs[i] < 0 ? 0 : incs[i];
				if (best < 0)
				{
					best = i;
					bestInc = inc;
					bestCount = counts[i];
					continue;
				}
				// inc_i/c_i > bestInc/bestCount  <=>  inc_i * bestCount > bestInc * c_i
				long lhs = (long)inc * bestCount;
				long rhs = (long)bestInc * counts[i];
				if (lhs > rhs)
				{
					best = i;
					bestInc = inc;
					bestCount = counts[i];
				}
			}
			return best;
		}

		/// <summary>Whether the hand's average INC is beaten by the picked entry's:
		/// hand inc/c vs best inc/b as an integer cross-multiplication. True only when
		/// the picked entry is BETTER (strictly higher average), so equal qualities don't churn.</summary>
		public static bool ShouldSwapHand(int handInc, int handCount, int bestInc, int bestCount)
		{
			if (handCount <= 0 || bestCount <= 0) return false;
			long handRate = (long)(handInc < 0 ? 0 : handInc) * bestCount;
			long bestRate = (long)(bestInc < 0 ? 0 : bestInc) * handCount;
			return bestRate > handRate;
		}

		/// <summary>Building pool accumulation: pool += incPoints, but nothing is banked
		/// when the product count is zero.</summary>
		public static void AddPool(int poolInc, int poolCount, int incPoints, int productCount, out int newPoolInc, out int newPoolCount)
		{
			if (productCount <= 0) { newPoolInc = poolInc; newPoolCount = poolCount; return; }
			if (incPoints < 0) incPoints = 0;
			newPoolInc = poolInc + incPoints;
			newPoolCount = poolCount + productCount;
		}

		/// <summary>Take one produced item off a pool average: poolInc/poolCount
		/// clamped to 0..maxLevel, the remaining pool returned.</summary>
		public static int TakeOne(int poolInc, int poolCount, int maxLevel, out int newPoolInc, out int newPoolCount)
		{
			if (poolCount <= 0) { newPoolInc = poolInc; newPoolCount = poolCount; return 0; }
			int level = poolInc / poolCount;
			if (level < 0) level = 0;
			else if (level > maxLevel) level = maxLevel;
			newPoolInc = poolInc - level;
			newPoolCount = poolCount - 1;
			return level;
		}

		/// <summary>Take up to count items off a pool average at poolInc/poolCount clamped
		/// to 0..maxLevel; the items leave the pool whatever their level. Returns level * taken,
		/// or 0 when the level is below minPerItem.</summary>
		public static int TakeStackAbove(int poolInc, int poolCount, int count, int minPerItem, int maxLevel, out int remainingPoints, out int remainingCount)
		{
			remainingPoints = poolInc;
			remainingCount = poolCount;
			int n = count < poolCount ? count : poolCount;
			if (n <= 0) return 0;
			int level = poolInc / poolCount;
			if (level < 0) level = 0;
			else if (level > maxLevel) level = maxLevel;
			remainingPoints = poolInc - level * n;
			remainingCount = poolCount - n;
			return level < minPerItem ? 0 : level * n;
		}

		/// <summary>Clamp an integer INC level into 0..maxLevel.</summary>
		public static int ClampLevel(int level, int maxLevel)
		{
			if (maxLevel < 0) maxLevel = 0;
			if (level < 0) return 0;
			if (level > maxLevel) return maxLevel;
			return level;
		}

		/// <summary>Clamp percent into 0..100 for upgrade-chance stacking.</summary>
		public static float ClampPercent(float percent)
		{
			if (percent < 0f) return 0f;
			if (percent > 100f) return 100f;
			return percent;
		}

		/// <summary>Upgrade chance for a building-crafted input: each whole INC point
		/// adds chancePerPoint percent, clamped to a per-trigger maximum.</summary>
		public static float UpgradeChance(int buildingInc, float chancePerPoint, float maxChance)
		{
			if (buildingInc <= 0 || chancePerPoint <= 0f) return 0f;
			float cap = ClampPercent(maxChance);
			float raw = buildingInc * chancePerPoint;
			return raw > cap ? cap : raw;
		}

		/// <summary>Mining-machine upgrade chance for one vein roll: the building's INC
		/// times the chance per point, clamped to 0..100.</summary>
		public static float MinerChance(int buildingInc, float chancePerPoint)
		{
			if (buildingInc <= 0 || chancePerPoint <= 0f) return 0f;
			return ClampPercent(buildingInc * chancePerPoint);
		}

		/// <summary>Per-trigger input level from a crafting session's INC record over the
		/// products it actually served: round(incServed / served) clamped to maxLevel.</summary>
		public static int BatchInputLevel(int incServed, int served, int maxLevel)
		{
			if (served <= 0) return 0;
			if (incServed < 0) incServed = 0;
			int level = (incServed + (served >> 1)) / served;
			if (level > maxLevel) level = maxLevel;
			return level >= 0 ? level : 0;
		}

		/// <summary>Number of miner upgrade rolls: half the building's INC.</summary>
		public static int MinerRollsOf(int buildingInc)
		{
			if (buildingInc <= 0) return 0;
			return buildingInc / 2;
		}

		/// <summary>Highest INC a miner can give its output.</summary>
		public static int MinerMaxInc(int buildingInc)
		{
			return MinerRollsOf(buildingInc);
		}

		/// <summary>A station slot's INC total after adding addCount items of perItem INC,
		/// capped at 10 per item of the slot's total count.</summary>
		public static int StationIncAfterTransfer(int currentInc, int addCount, int perItem, int totalCount)
		{
			int current = currentInc > 0 ? currentInc : 0;
			if (addCount <= 0 || perItem <= 0 || totalCount <= 0) return current;
			if (perItem > IncPerItemMax) perItem = IncPerItemMax;
			long cap = (long)totalCount * IncPerItemMax;
			long total = current + (long)addCount * perItem;
			if (total > cap) total = cap;
			if (total > int.MaxValue) total = int.MaxValue;
			return (int)total;
		}

		/// <summary>Produced items for a step: net production plus picks, never negative.</summary>
		public static int ProducedDelta(int netProduced, int picks)
		{
			long total = netProduced;
			if (picks > 0) total += picks;
			if (total <= 0) return 0;
			if (total > int.MaxValue) return int.MaxValue;
			return (int)total;
		}

		/// <summary>Per-item INC for an instantly built item, clamped to 0..10.</summary>
		public static int InstantBuildPerItem(int totalInc, int count)
		{
			if (count <= 0 || totalInc <= 0) return 0;
			return ClampLevel(totalInc / count, IncPerItemMax);
		}

		/// <summary>Per-item INC for a deferred payment.</summary>
		public static int DeferredPayPerItem(int totalInc, int totalCount)
		{
			return InstantBuildPerItem(totalInc, totalCount);
		}

		/// <summary>Whole per-item INC from a receipt value in hundredths.</summary>
		public static int ReceiptPerItem(int perItemHundredths)
		{
			if (perItemHundredths <= 0) return 0;
			return ClampLevel(perItemHundredths / RollResolution, IncPerItemMax);
		}

		/// <summary>Whether a receipt belongs to the expected item; an unset id on either side matches.</summary>
		public static bool ReceiptItemMatches(int receiptItemId, int expectedItemId)
		{
			if (receiptItemId <= 0 || expectedItemId <= 0) return true;
			return receiptItemId == expectedItemId;
		}

		/// <summary>Whether any consume window is open.</summary>
		public static bool ConsumeWindowActive(bool inPaste, bool inHandBuild, bool instantWindow)
		{
			return inPaste || inHandBuild || instantWindow;
		}

		/// <summary>The receipt's per-item value wins over the record's; both clamped to 0..10.</summary>
		public static int PreferBindingValue(int receiptPerItem, int recordPerItem)
		{
			if (receiptPerItem > 0) return ClampLevel(receiptPerItem, IncPerItemMax);
			if (recordPerItem > 0) return ClampLevel(recordPerItem, IncPerItemMax);
			return 0;
		}

		/// <summary>Upgrade mode for a building: 2 = certain double upgrade,
		/// 1 = one extra roll, 0 = a single roll.</summary>
		public static int ExtraUpgradeMode(int buildingInc, int doubleAt, int extraAbove)
		{
			if (buildingInc <= 0) return 0;
			if (doubleAt > 0 && buildingInc >= doubleAt) return 2;
			if (extraAbove > 0 && buildingInc > extraAbove) return 1;
			return 0;
		}

		/// <summary>Applies one cycle's upgrade to an input level, clamped to 0..maxLevel.</summary>
		public static int ApplyCycleUpgrade(int inputLevel, int mode, bool baseRollHit, bool extraRollHit, int maxLevel)
		{
			int level = inputLevel < 0 ? 0 : inputLevel;
			if (maxLevel < 0) maxLevel = 0;
			if (level > maxLevel) level = maxLevel;
			if (level >= maxLevel) return level;
			if (mode >= 2)
			{
				level += 2;
			}
			else
			{
				if (baseRollHit) level++;
				if (mode >= 1 && level < maxLevel && extraRollHit) level++;
			}
			if (level > maxLevel) level = maxLevel;
			if (level < 0) level = 0;
			return level;
		}

		/// <summary>Rolls one cycle's output level with a linear upgrade chance.</summary>
		public static int RollCycleLevel(int inputLevel, int buildingInc, bool allowExtraUpgrade, float chancePerPoint, float maxChance, int doubleUpgradeAt, int extraAbove, int maxLevel, Func<float, bool> rollPercent, out int mode, out bool baseRollHit, out bool extraRollHit)
		{
			float chance = buildingInc > 0 ? UpgradeChance(buildingInc, chancePerPoint, maxChance) : 0f;
			return RollCycleLevelCore(inputLevel, buildingInc, allowExtraUpgrade, chance, doubleUpgradeAt, extraAbove, maxLevel, rollPercent, out mode, out baseRollHit, out extraRollHit);
		}

		/// <summary>Rolls one cycle's output level with the curve upgrade chance.</summary>
		public static int RollCycleLevelCurve(int inputLevel, int buildingInc, bool allowExtraUpgrade, int doubleUpgradeAt, int extraAbove, int maxLevel, Func<float, bool> rollPercent, out int mode, out bool baseRollHit, out bool extraRollHit)
		{
			float chance = UpgradeCurveChance(buildingInc);
			return RollCycleLevelCore(inputLevel, buildingInc, allowExtraUpgrade, chance, doubleUpgradeAt, extraAbove, maxLevel, rollPercent, out mode, out baseRollHit, out extraRollHit);
		}

		private static int RollCycleLevelCore(int inputLevel, int buildingInc, bool allowExtraUpgrade, float chance, int doubleUpgradeAt, int extraAbove, int maxLevel, Func<float, bool> rollPercent, out int mode, out bool baseRollHit, out bool extraRollHit)
		{
			int level = inputLevel < 0 ? 0 : inputLevel;
			if (maxLevel < 0) maxLevel = 0;
			if (level > maxLevel) level = maxLevel;
			mode = 0;
			baseRollHit = false;
			extraRollHit = false;
			if (level < maxLevel && buildingInc > 0)
			{
				mode = allowExtraUpgrade ? ExtraUpgradeMode(buildingInc, doubleUpgradeAt, extraAbove) : 0;
				if (mode < 2)
				{
					baseRollHit = chance > 0f && rollPercent != null && rollPercent(chance);
					if (mode >= 1)
						extraRollHit = chance > 0f && rollPercent != null && rollPercent(chance);
				}
				level = ApplyCycleUpgrade(level, mode, baseRollHit, extraRollHit, maxLevel);
			}
			if (level > maxLevel) level = maxLevel;
			if (level < 0) level = 0;
			return level;
		}

		/// <summary>A fractionator's input level from its fluid's INC average.</summary>
		public static int FractionatorInputLevel(int fluidInputInc, int fluidInputCount, int maxLevel)
		{
			if (fluidInputInc <= 0 || fluidInputCount <= 0) return 0;
			return ClampLevel(fluidInputInc / fluidInputCount, maxLevel);
		}

		/// <summary>Linear speed factor: 1 + min(points × percentPerPoint, maxBonus) / 100.</summary>
		public static float SpeedFactor(int buildingInc, float percentPerPoint, float maxBonusPercent)
		{
			if (buildingInc <= 0 || percentPerPoint <= 0f || maxBonusPercent <= 0f) return 1f;
			float bonus = buildingInc * percentPerPoint;
			if (bonus > maxBonusPercent) bonus = maxBonusPercent;
			return 1f + bonus / 100f;
		}

		public static long ChargeCapFrom(long energyPerTick, long energy, long energyMax, int buildingInc, float percentPerPoint, float maxBonusPercent)
		{
			return ChargeCapFrom(energyPerTick, energy, energyMax, buildingInc, false, percentPerPoint, maxBonusPercent);
		}

		/// <summary>Boosted per-tick charge cap, at most the room left (energyMax - energy),
		/// or 0 when no boost applies.</summary>
		public static long ChargeCapFrom(long energyPerTick, long energy, long energyMax, int buildingInc, bool curve, float percentPerPoint, float maxBonusPercent)
		{
			if (energyPerTick <= 0 || energyMax <= 0 || energy >= energyMax - 1) return 0;
			float factor = SpeedFactorFor(buildingInc, curve, percentPerPoint, maxBonusPercent);
			if (factor <= 1f || float.IsNaN(factor) || float.IsInfinity(factor)) return 0;
			long cap = (long)((double)energyPerTick * factor);
			if (cap > energyMax - energy) cap = energyMax - energy;
			if (cap <= energyPerTick) return 0;
			return cap;
		}

		/// <summary>INC returned with a dismantled building.</summary>
		public static int DismantleIncFrom(int buildingInc, int maxLevel, bool giveDismantleInc)
		{
			if (!giveDismantleInc || buildingInc <= 0) return 0;
			return ClampLevel(buildingInc, maxLevel);
		}

		/// <summary>Whether incoming items may join a grid stack: buildings in the player
		/// inventory only stack with the same average INC.</summary>
		public static bool SharesStack(int itemId, int gridItemId, int gridCount, int gridInc, int incomingCount, int incomingInc, bool isBuilding, bool isPlayerInventory)
		{
			if (gridItemId != itemId) return false;
			if (!isBuilding || !isPlayerInventory) return true;
			if (gridCount <= 0 || incomingCount <= 0) return true;
			return (long)gridInc * incomingCount == (long)incomingInc * gridCount;
		}

		public static bool ShouldIsolateStorage(bool isPlayerInventory, int storageType, int storageSize, bool containersEnabled)
		{
			if (storageSize <= 0) return false;
			if (isPlayerInventory) return true;
			if (!containersEnabled) return false;
			return storageType == 0;
		}

		/// <summary>Splits off the INC for <c>takeCount</c> of <c>count</c> items holding <c>inc</c> INC;
		/// <c>count</c> and <c>inc</c> keep the rest.</summary>
		public static int SplitInc(ref int count, ref int inc, int takeCount)
		{
			if (count <= 0 || takeCount <= 0) return 0;
			int perItem = inc / count;
			int remainder = inc - perItem * count;
			count = count - takeCount;
			remainder -= count;
			int taken = remainder > 0 ? perItem * takeCount + remainder : perItem * takeCount;
			inc = inc - taken;
			return taken;
		}

		/// <summary>Plans a sorted inventory: merges stackable entries, orders the groups by
		/// prototype, average INC and first position, then splits them into stacks.
		/// Returns the number of slots written.</summary>
		public static int PlanSortedLayout(int[] itemIds, int[] counts, int[] incs, int[] stackSizes, bool[] isBuilding, int[] protoIndexes, out int[] outIds, out int[] outCounts, out int[] outIncs)
		{
			int n = itemIds == null ? 0 : itemIds.Length;
			outIds = new int[n];
			outCounts = new int[n];
			outIncs = new int[n];
			if (n == 0 || counts == null || incs == null || stackSizes == null || isBuilding == null) return 0;

			int[] groupIds = new int[n];
			int[] groupCounts = new int[n];
			long[] groupIncs = new long[n];
			int[] groupStacks = new int[n];
			int[] groupProto = new int[n];
			int[] groupFirst = new int[n];
			int groupCount = 0;
			for (int i = 0; i < n; i++)
			{
				int id = itemIds[i];
				int count = counts[i];
				int inc = incs[i];
				if (id <= 0 || count <= 0) continue;
				bool building = isBuilding[i];
				int group = -1;
				for (int g = 0; g < groupCount; g++)
				{
					if (groupIds[g] != id) continue;
					if (!building || SharesStack(id, groupIds[g], groupCounts[g], (int)groupIncs[g], count, inc, true, true))
					{
						group = g;
						break;
					}
				}
				if (group < 0)
				{
					group = groupCount++;
					groupIds[group] = id;
					groupCounts[group] = 0;
					groupIncs[group] = 0;
					groupStacks[group] = stackSizes[i] > 0 ? stackSizes[i] : 1000;
					int proto = protoIndexes != null && i < protoIndexes.Length ? protoIndexes[i] : -1;
					groupProto[group] = proto >= 0 ? proto : 10000 + id;
					groupFirst[group] = i;
				}
				groupCounts[group] += count;
				groupIncs[group] += inc;
			}

			int[] order = new int[groupCount];
			for (int i = 0; i < groupCount; i++) order[i] = i;
			for (int i = 1; i < groupCount; i++)
			{
				int current = order[i];
				int j = i - 1;
				while (j >= 0 && CompareSortedGroups(current, order[j], groupCounts, groupIncs, groupProto, groupFirst) < 0)
				{
					order[j + 1] = order[j];
					j--;
				}
				order[j + 1] = current;
			}

			int written = 0;
			for (int k = 0; k < groupCount && written < n; k++)
			{
				int group = order[k];
				int id = groupIds[group];
				int remaining = groupCounts[group];
				long incTotal = groupIncs[group];
				int remainingInc = incTotal > int.MaxValue ? int.MaxValue : incTotal < 0 ? 0 : (int)incTotal;
				int stack = groupStacks[group] <= 0 ? 1000 : groupStacks[group];
				for (; remaining > 0 && written < n; written++)
				{
					outIds[written] = id;
					if (remaining <= stack)
					{
						outCounts[written] = remaining;
						outIncs[written] = remainingInc;
						remaining = 0;
						remainingInc = 0;
					}
					else
					{
						outIncs[written] = SplitInc(ref remaining, ref remainingInc, stack);
						outCounts[written] = stack;
					}
				}
			}
			return written;
		}

		private static int CompareSortedGroups(int left, int right, int[] groupCounts, long[] groupIncs, int[] groupProto, int[] groupFirst)
		{
			if (groupProto[left] != groupProto[right])
				return groupProto[left] < groupProto[right] ? -1 : 1;
			int leftCount = groupCounts[left];
			int rightCount = groupCounts[right];
			if (leftCount > 0 && rightCount > 0)
			{
				long leftRate = groupIncs[left] * rightCount;
				long rightRate = groupIncs[right] * leftCount;
				if (leftRate != rightRate)
					return leftRate < rightRate ? -1 : 1;
			}
			if (groupFirst[left] != groupFirst[right])
				return groupFirst[left] < groupFirst[right] ? -1 : 1;
			return 0;
		}

		/// <summary>Rolls a percent chance at 0.01% resolution.</summary>
		public static bool RollPercent(float percent, Random rng)
		{
			if (percent <= 0f) return false;
			if (percent >= 100f) return true;
			if (rng == null) return false;
			int threshold = (int)(percent * 100f + 0.5f);
			if (threshold > 10000) threshold = 10000;
			return rng.Next(10000) < threshold;
		}

		/// <summary>Curve bonus percent for 0..10 points.</summary>
		public static double SpeedBonusFrom(int points)
		{
			if (points <= 0) return 0d;
			if (points >= CurveMaxPoints) return CurveBonusPercent[CurveMaxPoints];
			return CurveBonusPercent[points];
		}

		public static float UpgradeCurveChance(int buildingInc)
		{
			double bonus = SpeedBonusFrom(buildingInc);
			if (bonus <= 0d) return 0f;
			return ClampPercent((float)bonus);
		}

		public static float SpeedFactorFor(int buildingInc, bool curve, float percentPerPoint, float maxBonusPercent)
		{
			if (curve)
			{
				double bonus = SpeedBonusFrom(buildingInc);
				if (bonus <= 0d) return 1f;
				return (float)(1d + bonus / 100d);
			}
			return SpeedFactor(buildingInc, percentPerPoint, maxBonusPercent);
		}

		public static float FeatureFactorFrom(int points, bool enabled, bool curve, float percentPerPoint, float maxBonusPercent)
		{
			if (!enabled || points <= 0) return 1f;
			return SpeedFactorFor(points, curve, percentPerPoint, maxBonusPercent);
		}

		/// <summary>Chance of a spray bonus, from the curve, clamped to 0..100.</summary>
		public static float SprayChancePercent(int points)
		{
			if (points <= 0) return 0f;
			double bonus = SpeedBonusFrom(points);
			if (bonus < 0d) return 0f;
			if (bonus > 100d) return 100f;
			return (float)bonus;
		}

		/// <summary>Sprayed INC plus one when the spray bonus roll hits.</summary>
		public static int SprayBonus(int sprayedInc, int points, Func<float, bool> rollPercent, int maxInc)
		{
			if (sprayedInc <= 0 || (maxInc > 0 && sprayedInc >= maxInc)) return sprayedInc;
			float chance = SprayChancePercent(points);
			if (chance <= 0f || rollPercent == null) return sprayedInc;
			if (!rollPercent(chance)) return sprayedInc;
			return sprayedInc + 1;
		}

		/// <summary>Halo alpha at radial fraction q: hole, ramp, ring, then fading glow.</summary>
		public static float HaloAlphaAt(float q)
		{
			if (float.IsNaN(q) || q < 0f) return 0f;
			if (q < HaloHoleQ) return 0f;
			if (q < HaloRingInnerQ) return (q - HaloHoleQ) / (HaloRingInnerQ - HaloHoleQ);
			if (q <= HaloRingOuterQ) return 1f;
			if (q >= HaloGlowEndQ) return 0f;
			float fade = 1f - (q - HaloRingOuterQ) / (HaloGlowEndQ - HaloRingOuterQ);
			if (fade < 0f) fade = 0f;
			return fade * HaloGlowStrength;
		}

		/// <summary>Halo radius from the building's selection size.</summary>
		public static float HaloRadius(float selectSizeX, float selectSizeZ, float sizeScale)
		{
			if (float.IsNaN(selectSizeX) || selectSizeX < 0f) selectSizeX = 0f;
			if (float.IsNaN(selectSizeZ) || selectSizeZ < 0f) selectSizeZ = 0f;
			float radius = (selectSizeX > selectSizeZ ? selectSizeX : selectSizeZ) * HaloRadiusFactor;
			if (radius < HaloMinRadius) radius = HaloMinRadius;
			else if (radius > HaloMaxRadius) radius = HaloMaxRadius;
			if (float.IsNaN(sizeScale) || sizeScale <= 0f) return radius;
			return radius * sizeScale;
		}

		public static float HaloPulseAlpha(float timeSeconds)
		{
			if (float.IsNaN(timeSeconds) || float.IsInfinity(timeSeconds) || timeSeconds < 0f) timeSeconds = 0f;
			double phase = 2.0 * Math.PI * (timeSeconds / HaloPulsePeriod);
			float wave = (float)(0.5 - 0.5 * Math.Cos(phase));
			if (wave < 0f) wave = 0f;
			else if (wave > 1f) wave = 1f;
			return HaloPulseMinAlpha + (HaloPulseMaxAlpha - HaloPulseMinAlpha) * wave;
		}

		public static float HaloBobOffset(float timeSeconds)
		{
			if (float.IsNaN(timeSeconds) || float.IsInfinity(timeSeconds) || timeSeconds < 0f) timeSeconds = 0f;
			return (float)Math.Sin(2.0 * Math.PI * (timeSeconds / HaloBobPeriod)) * HaloBobAmplitude;
		}

		public static float HaloSpinDegrees(float timeSeconds)
		{
			if (float.IsNaN(timeSeconds) || float.IsInfinity(timeSeconds) || timeSeconds < 0f) timeSeconds = 0f;
			return timeSeconds * HaloSpinDegreesPerSecond % 360f;
		}

		/// <summary>On-screen radius in pixels for a world radius at a distance.</summary>
		public static float HaloPixelRadius(float radius, float distance, float screenHeight, float fieldOfViewDegrees)
		{
			if (radius <= 0f || distance <= 0.01f || screenHeight <= 0f) return 0f;
			if (fieldOfViewDegrees < 1f || fieldOfViewDegrees > 179f) fieldOfViewDegrees = 60f;
			double halfHeight = Math.Tan(fieldOfViewDegrees * 0.5 * Math.PI / 180d) * distance;
			if (halfHeight <= 1e-06) return 0f;
			float pixels = (float)(radius / halfHeight) * (screenHeight * 0.5f);
			if (float.IsNaN(pixels) || pixels < 0f) return 0f;
			return pixels;
		}

		/// <summary>A unit quad centred on the origin.</summary>
		public static void HaloQuadLayout(out float[] vertices, out float[] uvs, out int[] triangles)
		{
			vertices = new float[] { -0.5f, -0.5f, 0f, 0.5f, -0.5f, 0f, 0.5f, 0.5f, 0f, -0.5f, 0.5f, 0f };
			uvs = new float[] { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f };
			triangles = new int[] { 0, 1, 2, 2, 3, 0 };
		}

		/// <summary>Parses RRGGBB or RRGGBBAA (optional leading '#'); on failure the
		/// outputs hold the default halo colour.</summary>
		public static bool TryParseHexColor(string text, out float r, out float g, out float b, out float a)
		{
			r = 1f;
			g = 0.8235294f;
			b = 0.2901961f;
			a = 1f;
			if (string.IsNullOrEmpty(text)) return false;
			string hex = text.Trim();
			if (hex.Length > 0 && hex[0] == '#') hex = hex.Substring(1);
			if (hex.Length != 6 && hex.Length != 8) return false;
			int value = 0;
			for (int i = 0; i < hex.Length; i++)
			{
				int digit = HexDigit(hex[i]);
				if (digit < 0) return false;
				value = value << 4 | digit;
			}
			if (hex.Length == 6)
			{
				r = (value >> 16 & 0xFF) / 255f;
				g = (value >> 8 & 0xFF) / 255f;
				b = (value & 0xFF) / 255f;
				a = 1f;
			}
			else
			{
				r = (value >> 24 & 0xFF) / 255f;
				g = (value >> 16 & 0xFF) / 255f;
				b = (value >> 8 & 0xFF) / 255f;
				a = (value & 0xFF) / 255f;
			}
			return true;
		}

		private static int HexDigit(char c)
		{
			if (c >= '0' && c <= '9') return c - '0';
			if (c >= 'a' && c <= 'f') return c - 'a' + 10;
			if (c >= 'A' && c <= 'F') return c - 'A' + 10;
			return -1;
		}

		/// <summary>The halo is on unless the style is "none", "off" or "hidden".</summary>
		public static void ResolveMarkerStyle(string style, out bool haloOn)
		{
			haloOn = true;
			if (string.IsNullOrEmpty(style)) return;
			string normalized = style.Trim().ToLowerInvariant();
			if (normalized.Length == 0) return;
			if (normalized == "none" || normalized == "off" || normalized == "hidden") haloOn = false;
		}

		/// <summary>Picks up to maxCount nearest targets within draw distance, nearest first.</summary>
		public static int SelectHaloTargets(float[] distances, int count, int maxCount, int[] outIndices)
		{
			if (outIndices == null || outIndices.Length == 0 || maxCount <= 0) return 0;
			int limit = maxCount;
			if (limit > outIndices.Length) limit = outIndices.Length;
			int available = count;
			if (distances == null) available = 0;
			else if (available > distances.Length) available = distances.Length;
			if (available <= 0) return 0;
			int selected = 0;
			for (int k = 0; k < limit; k++)
			{
				int nearest = -1;
				float nearestDistance = float.MaxValue;
				for (int i = 0; i < available; i++)
				{
					float distance = distances[i];
					if (float.IsNaN(distance) || distance < 0f || distance > HaloMaxDrawDistance) continue;
					bool taken = false;
					for (int j = 0; j < selected; j++)
					{
						if (outIndices[j] == i) { taken = true; break; }
					}
					if (!taken && distance < nearestDistance)
					{
						nearestDistance = distance;
						nearest = i;
					}
				}
				if (nearest < 0) break;
				outIndices[selected] = nearest;
				selected++;
			}
			return selected;
		}

		public static float HaloSpinDegrees(float timeSeconds, float spinScale)
		{
			if (float.IsNaN(spinScale) || spinScale <= 0f) return 0f;
			return HaloSpinDegrees(timeSeconds) * spinScale;
		}

		public static float HaloPulseAlpha(float timeSeconds, bool pulseEnabled)
		{
			if (!pulseEnabled) return HaloSteadyAlpha;
			return HaloPulseAlpha(timeSeconds);
		}

		/// <summary>Scales camera pixel coordinates to screen coordinates.</summary>
		public static void CameraPixelsToScreen(float pixelsX, float pixelsY, int pixelWidth, int pixelHeight, int screenWidth, int screenHeight, out float screenX, out float screenY)
		{
			screenX = pixelsX;
			screenY = pixelsY;
			if (pixelWidth > 0 && screenWidth > 0 && pixelWidth != screenWidth)
				screenX = pixelsX * screenWidth / pixelWidth;
			if (pixelHeight > 0 && screenHeight > 0 && pixelHeight != screenHeight)
				screenY = pixelsY * screenHeight / pixelHeight;
		}

		/// <summary>Appends the quality block to a blueprint's parameters.</summary>
		public static int[] AppendBlueprintBlock(int[] parameters, int kind, int protoId, int[] rules, int minPoints)
		{
			int length = parameters == null ? 0 : parameters.Length;
			int[] result = new int[length + BlueprintBlockLength];
			if (length > 0) Array.Copy(parameters, result, length);
			result[length] = BlueprintBlockMagic;
			result[length + 1] = BlueprintBlockVersion;
			result[length + 2] = kind;
			result[length + 3] = protoId;
			for (int i = 0; i < SplitterPortCount; i++)
				result[length + 4 + i] = rules != null && i < rules.Length ? rules[i] : 0;
			result[length + 8] = minPoints;
			return result;
		}

		/// <summary>Reads the quality block from the end of a blueprint's parameters.</summary>
		public static bool TryReadBlueprintBlock(int[] parameters, out int kind, out int protoId, out int[] rules, out int minPoints)
		{
			kind = 0;
			protoId = 0;
			rules = null;
			minPoints = 0;
			if (parameters == null || parameters.Length < BlueprintBlockLength) return false;
			int start = parameters.Length - BlueprintBlockLength;
			if (parameters[start] != BlueprintBlockMagic || parameters[start + 1] != BlueprintBlockVersion) return false;
			kind = parameters[start + 2];
			if (kind != BlueprintBlockKindSplitter && kind != BlueprintBlockKindSorter) return false;
			protoId = parameters[start + 3];
			if (protoId <= 0) return false;
			rules = new int[SplitterPortCount];
			for (int i = 0; i < SplitterPortCount; i++)
				rules[i] = parameters[start + 4 + i];
			minPoints = parameters[start + 8];
			if (minPoints < 0 || minPoints > QualityPointsMax) minPoints = 0;
			return true;
		}

		public static int ClampQualityPoints(int points)
		{
			if (points <= 0) return 0;
			if (points < QualityPointsMax) return points;
			return QualityPointsMax;
		}

		public static int PackSplitterRule(int itemId, int minPoints)
		{
			if (itemId < 0 || itemId > SplitterRuleItemMask) return SplitterRuleNone;
			int min = ClampQualityPoints(minPoints);
			int item = itemId & SplitterRuleItemMask;
			if (item == 0 && min == 0) return SplitterRuleNone;
			return item | min << SplitterRuleMinShift;
		}

		public static int SplitterRuleItem(int packed)
		{
			return packed & SplitterRuleItemMask;
		}

		public static int SplitterRuleMin(int packed)
		{
			return packed >> SplitterRuleMinShift & SplitterRuleMinMask;
		}

		public static bool SplitterRuleIsEmpty(int packed)
		{
			return packed == SplitterRuleNone;
		}

		public static bool SplitterRuleMatches(int packed, int itemId, int incPoints)
		{
			if (packed == SplitterRuleNone) return false;
			if (incPoints < 0) return false;
			int item = SplitterRuleItem(packed);
			if (item != SplitterRuleAnyItem && item != itemId) return false;
			return incPoints >= SplitterRuleMin(packed);
		}

		/// <summary>Next minimum in the 0..10 cycle, wrapping to 0.</summary>
		public static int NextQualityMin(int minPoints)
		{
			int min = ClampQualityPoints(minPoints);
			if (min < QualityPointsMax) return min + 1;
			return 0;
		}

		/// <summary>Previous minimum in the 0..10 cycle, wrapping to 10.</summary>
		public static int PrevQualityMin(int minPoints)
		{
			int min = ClampQualityPoints(minPoints);
			if (min > 0) return min - 1;
			return QualityPointsMax;
		}

		public static bool ValidateSorterMin(int minPoints)
		{
			return minPoints >= 0 && minPoints <= QualityPointsMax;
		}

		public static int FindOutputIndex(int[] outputBelts, int beltId)
		{
			if (outputBelts == null || beltId == 0) return -1;
			int limit = outputBelts.Length < SplitterPortCount ? outputBelts.Length : SplitterPortCount;
			for (int i = 0; i < limit; i++)
			{
				if (outputBelts[i] == beltId) return i;
			}
			return -1;
		}

		/// <summary>Candidate ports for a cargo: matching rule ports (highest minimum
		/// first), then output ports without a rule. Returns the candidate count.</summary>
		public static int PlanSplitterRoute(int cargoItem, int cargoInc, int[] portRules, int[] portBelts, int[] outputBelts, int[] candidates)
		{
			if (candidates == null || portRules == null || portBelts == null || outputBelts == null) return 0;
			int found = 0;
			int portLimit = portRules.Length < SplitterPortCount ? portRules.Length : SplitterPortCount;
			int beltLimit = portBelts.Length < SplitterPortCount ? portBelts.Length : SplitterPortCount;
			if (beltLimit < portLimit) portLimit = beltLimit;
			for (int port = 0; port < portLimit; port++)
			{
				int rule = portRules[port];
				if (rule != SplitterRuleNone && PortIsOutput(portBelts, outputBelts, port) && SplitterRuleMatches(rule, cargoItem, cargoInc))
					candidates[found++] = port;
			}
			for (int i = 1; i < found; i++)
			{
				int current = candidates[i];
				int currentMin = SplitterRuleMin(portRules[current]);
				int j = i - 1;
				while (j >= 0 && SplitterRuleMin(portRules[candidates[j]]) < currentMin)
				{
					candidates[j + 1] = candidates[j];
					j--;
				}
				candidates[j + 1] = current;
			}
			int outputLimit = outputBelts.Length < SplitterPortCount ? outputBelts.Length : SplitterPortCount;
			for (int i = 0; i < outputLimit; i++)
			{
				int belt = outputBelts[i];
				if (belt == 0) continue;
				int port = PortOfBelt(portBelts, belt, portLimit);
				if (port >= 0 && portRules[port] == SplitterRuleNone)
					candidates[found++] = port;
			}
			return found;
		}

		/// <summary>Output ports without a rule, in output order.</summary>
		public static int PlanSplitterFallback(int[] portRules, int[] portBelts, int[] outputBelts, int[] candidates)
		{
			if (candidates == null || portRules == null || portBelts == null || outputBelts == null) return 0;
			int found = 0;
			int portLimit = portRules.Length < SplitterPortCount ? portRules.Length : SplitterPortCount;
			int beltLimit = portBelts.Length < SplitterPortCount ? portBelts.Length : SplitterPortCount;
			if (beltLimit < portLimit) portLimit = beltLimit;
			int outputLimit = outputBelts.Length < SplitterPortCount ? outputBelts.Length : SplitterPortCount;
			for (int i = 0; i < outputLimit; i++)
			{
				int belt = outputBelts[i];
				if (belt == 0) continue;
				int port = PortOfBelt(portBelts, belt, portLimit);
				if (port >= 0 && portRules[port] == SplitterRuleNone)
					candidates[found++] = port;
			}
			return found;
		}

		/// <summary>First slot a quality-filtered sorter may pick, or -1.</summary>
		public static int PlanSorterPick(int[] items, int[] incs, int count, int filter, int minPoints, int[] needs)
		{
			if (items == null || incs == null || count <= 0) return -1;
			int limit = items.Length < incs.Length ? items.Length : incs.Length;
			if (limit > count) limit = count;
			int min = ClampQualityPoints(minPoints);
			for (int i = 0; i < limit; i++)
			{
				int item = items[i];
				if (item <= 0) continue;
				if (filter != 0 && item != filter) continue;
				if (incs[i] < min) continue;
				if (needs == null || ContainsItem(needs, item)) return i;
			}
			return -1;
		}

		public static string SplitterRuleMinText(int minPoints)
		{
			int min = ClampQualityPoints(minPoints);
			if (min > 0) return "≥" + min.ToString();
			return "不限";
		}

		public static string SplitterRuleItemText(int itemId, string itemName)
		{
			if (itemId <= 0) return "任意物品";
			if (itemName == null || itemName.Length == 0) return "#" + itemId.ToString();
			return itemName;
		}

		public static string SplitterPanelHeaderText(bool expanded, int ruleCount)
		{
			int rules = ruleCount;
			if (rules < 0) rules = 0;
			if (rules > SplitterPortCount) rules = SplitterPortCount;
			return (expanded ? "品质过滤 ▾" : "品质过滤 ▸") + "（" + rules.ToString() + "/" + SplitterPortCount.ToString() + " 口有规则）";
		}

		public static string SorterFilterText(string itemName, int minPoints)
		{
			string name = itemName == null || itemName.Length == 0 ? "任意物品" : itemName;
			int min = ClampQualityPoints(minPoints);
			if (min > 0) return name + "  品质≥" + min.ToString();
			return name;
		}

		/// <summary>Decodes cargo ids and marker positions from a window of a belt buffer.
		/// Returns the number of cargos found.</summary>
		public static int DecodeBeltWindow(byte[] buffer, int bufferLength, int index, int length, int[] cargoIds, int[] markerIndexes)
		{
			if (buffer == null || cargoIds == null || markerIndexes == null || bufferLength <= 0) return 0;
			if (index < 0) index = 0;
			else if (index >= bufferLength) index = bufferLength - 1;
			int end = index + length;
			if (end > bufferLength) end = bufferLength;
			int capacity = cargoIds.Length < markerIndexes.Length ? cargoIds.Length : markerIndexes.Length;
			int found = 0;
			int pos = index;
			while (pos < end && found < capacity)
			{
				if (pos < 0 || pos >= buffer.Length) break;
				if (buffer[pos] < 246)
				{
					pos++;
					continue;
				}
				pos += 250 - buffer[pos];
				if (pos + 4 >= buffer.Length) break;
				int cargoId = buffer[pos + 1] - 1 + (buffer[pos + 2] - 1) * 100 + (buffer[pos + 3] - 1) * 10000 + (buffer[pos + 4] - 1) * 1000000;
				cargoIds[found] = cargoId;
				markerIndexes[found] = pos;
				found++;
				pos += 6; // past the cargo's trailing 255, which would lead back to this marker
			}
			return found;
		}

		/// <summary>Splits off the INC for takeCount of count stored items; the rest is returned.</summary>
		public static int SplitStorageInc(int inc, int count, int takeCount, out int restInc, out int restCount)
		{
			restInc = 0;
			restCount = 0;
			if (count <= 0) return 0;
			if (takeCount <= 0)
			{
				restInc = inc;
				restCount = count;
				return 0;
			}
			if (takeCount > count) takeCount = count;
			int perItem = inc / count;
			int remainder = inc - perItem * count;
			int rest = count - takeCount;
			int extra = remainder - rest;
			int taken = perItem * takeCount + (extra > 0 ? extra : 0);
			restInc = inc - taken;
			restCount = rest;
			return taken;
		}

		public static int PerBulletInc(int bulletInc, int bulletCount)
		{
			if (bulletCount <= 0 || bulletInc <= 0) return 0;
			int perItem = bulletInc / bulletCount;
			if (perItem > IncPerItemMax) return IncPerItemMax;
			return perItem;
		}

		public static string SorterSourceName(int sourceIndex)
		{
			switch (sourceIndex)
			{
				case 0: return "belt";
				case 1: return "storage";
				case 2: return "assembler";
				case 3: return "ejector";
				case 4: return "silo";
				case 5: return "station";
				case 6: return "lab";
				case 7: return "powergen";
				default: return "other";
			}
		}

		private static bool PortIsOutput(int[] portBelts, int[] outputBelts, int port)
		{
			int belt = portBelts[port];
			if (belt == 0) return false;
			return FindOutputIndex(outputBelts, belt) >= 0;
		}

		private static int PortOfBelt(int[] portBelts, int beltId, int portLimit)
		{
			for (int i = 0; i < portLimit; i++)
			{
				if (portBelts[i] == beltId) return i;
			}
			return -1;
		}

		private static bool ContainsItem(int[] items, int itemId)
		{
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] == itemId) return true;
			}
			return false;
		}

		/// <summary>Extra storage grids from quality points, capped at maxExtra and at the base grid count.</summary>
		public static int StorageExtraGrids(int qualityPoints, float gridsPerPoint, int maxExtra, int baseGrids)
		{
			if (qualityPoints <= 0 || maxExtra <= 0 || baseGrids <= 0) return 0;
			if (float.IsNaN(gridsPerPoint) || float.IsInfinity(gridsPerPoint) || gridsPerPoint <= 0f) return 0;
			double raw = (double)qualityPoints * gridsPerPoint;
			if (raw >= maxExtra) return maxExtra <= baseGrids ? maxExtra : baseGrids;
			int extra = (int)Math.Floor(raw);
			if (extra < 0) return 0;
			if (extra > maxExtra) extra = maxExtra;
			if (extra > baseGrids) extra = baseGrids;
			return extra;
		}

		public static int StorageTotalGrids(int baseGrids, int extraGrids)
		{
			if (baseGrids <= 0) return 0;
			if (extraGrids <= 0) return baseGrids;
			return baseGrids + extraGrids;
		}

		public static bool StorageGridsOutOfSync(int baseGrids, int currentGrids, int qualityPoints, float gridsPerPoint, int maxExtra)
		{
			if (baseGrids <= 0) return false;
			return StorageTotalGrids(baseGrids, StorageExtraGrids(qualityPoints, gridsPerPoint, maxExtra, baseGrids)) != currentGrids;
		}
	}
}
